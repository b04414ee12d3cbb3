/*
 * Manages script records and their files on disk through create, update and delete, and serves
 * reads and rendered documentation. Each mutation runs inside ConfigurationFileMutation.RunAsync,
 * pauses the configuration watcher, and settles the script's path. It then takes one of two file
 * modes: it either writes and deletes the .ps1 and .md files itself, or, when database-backed file
 * sync is enabled, validates the text and calls SynchronizeAsync. After the row is stored,
 * UpdateScript parses parameters and help and the row is saved again, and the content index is
 * refreshed. Triggers, schedules and permissions that refer to the old path are rewritten, and
 * context.Serialize decides whether configuration files are written out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// Registered for both IModelService&lt;Script&gt; and IScriptService with a transient lifetime.
/// The instance holds no state beyond its injected services, and configurationFiles is the only
/// optional dependency.
/// </summary>
[Service(typeof(IModelService<Script>), ServiceLifetime.Transient, false)]
[Service(typeof(IScriptService), ServiceLifetime.Transient, true)]
[Authorize]
public class ScriptService(
    IDatabase database,
    IFileService fileService,
    UniversalAutomation.IPowerShellSerializer serializer,
    ScriptParameterParser parameterParser,
    ILogger<ScriptService> logger,
    IConfigurationSystemWatcher configurationSystemWatcher,
    IPathService pathService,
    IModelService<Schedule> scheduleService,
    IModelService<Trigger> triggerService,
    IScriptBlockHelpReader scriptBlockHelpReader,
    IPublicClient publicClient,
    IScriptContentIndex contentIndex,
    IConfigurationPersistencePolicy persistencePolicy,
    IConfigurationFileSync? configurationFiles = null
) : IScriptService, IModelService<Script>
{
    /// <summary>
    /// True only when a file sync service was injected and reports Enabled. In this mode, file
    /// content is checked with Files.ValidateText and pushed through SynchronizeAsync rather than
    /// written with fileService.
    /// </summary>
    private bool DatabaseFiles => configurationFiles?.Enabled == true;
    /// <summary>
    /// Throws when no sync service was injected. Every use of Files in this class sits behind a
    /// DatabaseFiles check, so it is only reached when configurationFiles is non-null.
    /// </summary>
    private IConfigurationFileSync Files => configurationFiles ?? throw new InvalidOperationException("File synchronization is not configured.");

    /// <summary>
    /// The public mutation only delegates, passing the database and the optional sync service to
    /// ConfigurationFileMutation.RunAsync around the core logic.
    /// </summary>
    [PermissibleResource("automation.scripts", "create")]
    public Task<Script> CreateAsync(ModelOperationContext<Script> context)
        => ConfigurationFileMutation.RunAsync(
            database,
            configurationFiles,
            () => CreateCoreAsync(context));

    /// <summary>
    /// The order of steps matters: the path is resolved first, then files are validated or written,
    /// then the row is inserted, then UpdateScript fills in derived fields, and finally the row is
    /// updated a second time to store them.
    /// </summary>
    private async Task<Script> CreateCoreAsync(ModelOperationContext<Script> context)
    {
        // The scope is disposed when the method returns, so the watcher stays paused through every
        // file write and database call below.
        using var scope = configurationSystemWatcher.Pause();
        var script = context.Item;
        // Unknown execution roles only produce a warning; creation continues.
        WarnForUnknownExecutionRoles(script.ExecutionRoles, script.FullPath ?? script.Name);

        script.NormalizeModulePathing();

        // Module scripts skip folder resolution, extension defaulting and file writes entirely.
        if (!String.IsNullOrEmpty(script.Module))
        {
            return await ProcessModule(context);
        }

        // When only FullPath is given, the folder is looked up by its directory part. If no Folder
        // row matches, FolderId stays null but FolderPath is still set from the path.
        if (script.FolderId == null && script.FullPath != null)
        {
            var fullPath = script.FullPath;
            script.FolderId = (await database.GetTable<Folder>()
                .FirstOrDefaultAsync(m => m.Path == Path.GetDirectoryName(fullPath)))?.Id;

            script.FolderPath = Path.GetDirectoryName(fullPath);
        }

        if (script.FolderPath == null && script.Folder != null)
        {
            script.FolderPath = script.Folder.Path;
        }

        // A FolderId of 0 is treated the same as no folder.
        if (script.FolderId == 0)
        {
            script.FolderId = null;
        }

        // Builds FullPath from the folder's Path and the Name, for example folder "Ops" and name
        // "Deploy" give "Ops" plus the platform separator plus "Deploy". A FolderId whose folder
        // is missing or has no path throws.
        if (script != null && script.FolderId != null && script.FullPath == null && script.Name != null)
        {
            var folder = await database.GetTable<Folder>().GetAsync(script.FolderId.Value);

            if (folder?.Path == null)
            {
                throw new Exception("Folder not found.");
            }

            script.FullPath = Path.Combine(folder.Path, script.Name);
        }

        if (script.Name == null)
        {
            throw new Exception("Script name is required.");
        }

        script.FullPath ??= script.Name;

        if (!Path.HasExtension(script.FullPath))
        {
            script.FullPath += ".ps1";
        }

        if (!String.IsNullOrEmpty(script.Module))
        {
            return await database.GetTable<Script>().InsertAsync(script);
        }

        var path = pathService.GetScriptPath(script);
        // Both the script path and its sibling .md path are validated before anything is inserted,
        // so a rejected path throws without leaving a row behind.
        if (DatabaseFiles && !script.UsesSourceModulePath)
        {
            await Files.ValidateResourcePathAsync(path, typeof(Script), script.Id);
            await Files.ValidateResourcePathAsync(Path.ChangeExtension(path, ".md"), typeof(Script), script.Id);
        }

        // In direct-file mode, a file that already exists at the path takes precedence over any
        // Content passed in, which lets a create adopt an existing file.
        if (!DatabaseFiles && File.Exists(path))
        {
            script.Content = await File.ReadAllTextAsync(path);
        }

        // Empty content is replaced with a placeholder comment, so the file and row never start
        // out blank.
        if (String.IsNullOrEmpty(script.Content))
        {
            script.Content = "# Script contents";
        }

        if (!DatabaseFiles)
        {
            await fileService.WriteAllTextAsync(path, script.Content, false);
        }

        // The documentation file is written only when Documentation is non-empty. It shares the
        // script's path with the extension changed to .md.
        if (!DatabaseFiles && !String.IsNullOrEmpty(script.Documentation))
        {
            var docOut = Path.ChangeExtension(path, ".md");
            await fileService.WriteAllTextAsync(docOut, script.Documentation, false);
        }

        // Text validation is skipped for read-only scripts and scripts owned by a source module.
        if (DatabaseFiles && !script.ReadOnly && string.IsNullOrWhiteSpace(script.SourceModule))
        {
            Files.ValidateText(path, script.Content);
            ConfigurationTextEncoding.Validate(script.Documentation, Path.ChangeExtension(path, ".md"));
        }

        // InsertAsync returns the stored entity, which is reassigned here so that later steps see
        // its generated Id. UpdateScript only persists parameters when Id is non-zero.
        script = await database.GetTable<Script>().InsertAsync(script);
        if (DatabaseFiles)
        {
            await Files.SynchronizeAsync();
        }

        // UpdateScript may change Name, Description, parameters and help fields, so the following
        // UpdateAsync is needed to store them.
        await UpdateScript(script);
        await database.GetTable<Script>().UpdateAsync(script);
        IndexContent(script, script.Content);

        // Scripts at test file paths also get a TestFile row, which DeleteCoreAsync removes again.
        if (FileUtilities.IsTestFilePath(script.FullPath))
        {
            await database.GetTable<TestFile>().InsertAsync(new TestFile { Path = script.FullPath });
        }

        if (context.Serialize)
        {
            // A null previous path means SerializeScriptsAsync also writes schedules and triggers,
            // as long as the script has a path.
            await SerializeScriptsAsync(script, null);
        }

        return script;
    }

    /// <summary>
    /// Handles creation of module scripts: no files are read or written, and the index entry is
    /// updated with null content because the source lives in the module.
    /// </summary>
    private async Task<Script> ProcessModule(ModelOperationContext<Script> context)
    {
        var script = context.Item;

        script.NormalizeModulePathing();

        script = await database.GetTable<Script>().InsertAsync(script);
        await UpdateScript(script);
        await database.GetTable<Script>().UpdateAsync(script);
        IndexContent(script, null);

        if (context.Serialize)
        {
            await SerializeScriptsAsync(script, null);
        }

        return script;
    }

    [PermissibleResource("automation.scripts", "delete")]
    public Task DeleteAsync(ModelOperationContext<Script> context)
        => ConfigurationFileMutation.RunAsync(
            database,
            configurationFiles,
            () => DeleteCoreAsync(context));

    /// <summary>
    /// Removes files, test records, dependent triggers and schedules, and the script row, in that
    /// order, with the index entry cleared once the row is gone.
    /// </summary>
    private async Task DeleteCoreAsync(ModelOperationContext<Script> context)
    {
        using var scope = configurationSystemWatcher.Pause();
        var script = context.Item;

        script.NormalizeModulePathing();

        // File cleanup applies only to plain scripts that are not backed by a source module path.
        // In database-file mode the files are left to SynchronizeAsync after the row is deleted.
        if (String.IsNullOrEmpty(script.Module) && !script.UsesSourceModulePath)
        {
            var scriptPath = pathService.GetScriptPath(script);

            if (!DatabaseFiles && !script.LeaveScriptFile)
            {
                if (File.Exists(scriptPath))
                {
                    await fileService.DeleteFileAsync(scriptPath);
                }

                // The .md file is only looked for when the script has Documentation, so a stray
                // .md file next to an undocumented script is left in place.
                if (!String.IsNullOrEmpty(script.Documentation))
                {
                    var documentation = Path.ChangeExtension(scriptPath, ".md");

                    if (File.Exists(documentation))
                    {
                        await fileService.DeleteFileAsync(documentation);
                    }
                }
            }

            if (FileUtilities.IsTestFilePath(script.FullPath))
            {
                var testFile = await database.GetTable<TestFile>().FirstOrDefaultAsync(m => m.Path == script.FullPath);

                if (testFile != null)
                {
                    await database.GetTable<TestFile>().DeleteAsync(testFile);
                }
            }
        }

        var triggers = await database.GetTable<Trigger>().GetAsync();
        // The matches are materialized with ToArray before any deletion begins, and the path
        // comparison ignores case. Triggers are deleted straight from the table.
        foreach (var trigger in triggers.Where(m => m.GetScriptPaths().Contains(script.FullPath, StringComparer.OrdinalIgnoreCase)).ToArray())
        {
            await database.GetTable<Trigger>().DeleteAsync(trigger);
        }

        var schedules = await database.GetTable<Schedule>().GetAsync();
        // Schedules go through the schedule service instead of the table. One-time schedules are
        // always serialized even when this delete is not.
        foreach (var schedule in schedules.Where(m => m.GetScriptPaths().Contains(script.FullPath, StringComparer.OrdinalIgnoreCase)).ToArray())
        {
            await scheduleService.DeleteAsync(new ModelOperationContext<Schedule>(schedule)
            {
                Serialize = context.Serialize || schedule.OneTime != null
            });
        }

        // The row is deleted before SynchronizeAsync, so the sync no longer sees the script.
        await database.GetTable<Script>().DeleteAsync(script);
        IndexContent(script, null);
        if (DatabaseFiles)
        {
            await Files.SynchronizeAsync();
        }

        if (context.Serialize)
        {
            await SerializeScriptsAsync(script, null);
        }
    }

    [PermissibleResource("automation.scripts", "update")]
    public Task<Script> UpdateAsync(ModelOperationContext<Script> context)
        => ConfigurationFileMutation.RunAsync(
            database,
            configurationFiles,
            () => UpdateCoreAsync(context));

    /// <summary>
    /// A file-triggered refresh in database persistence mode takes a short path. Otherwise the
    /// database-file branch or the direct-file branch updates the row and then moves dependent
    /// permissions, triggers and schedules from the old path to the new one.
    /// </summary>
    private async Task<Script> UpdateCoreAsync(ModelOperationContext<Script> context)
    {
        using var scope = configurationSystemWatcher.Pause();
        var script = context.Item;
        WarnForUnknownExecutionRoles(script.ExecutionRoles, script.FullPath ?? script.Name);
        var existingScript = await database.GetTable<Script>().GetAsync(script.Id);
        // This branch applies when persistence is database-backed, the call is not serializing,
        // and a FileName is present. It ignores the incoming item apart from its Id and reloads
        // the stored script's executable content.
        if (persistencePolicy.IsDatabase<Script>() && !context.Serialize && context.FileName != null)
        {
            if (existingScript == null)
            {
                throw new InvalidOperationException("The script no longer exists.");
            }

            return await RefreshExecutableContentAsync(existingScript);
        }

        existingScript?.NormalizeModulePathing();

        // Path resolution has to succeed before any file is touched; if it does not, the update
        // throws with nothing changed.
        if (!await ScriptPathResolver.TryResolveAsync(database, script))
        {
            throw new InvalidOperationException("Script folder or file name is invalid.");
        }

        // The old file path is captured before the item is changed. It is null for new records and
        // for scripts that use a source module path.
        var existingScriptPath = existingScript != null && !existingScript.UsesSourceModulePath
            ? pathService.GetScriptPath(existingScript)
            : null;
        // A rename is detected without regard to case, so "Ops/a.ps1" and "ops/A.ps1" count as the
        // same path here.
        var scriptPathChanged = existingScript != null &&
            !string.Equals(script.FullPath, existingScript.FullPath, StringComparison.OrdinalIgnoreCase);

        var scriptPath = pathService.GetScriptPath(script);
        // In database-file mode, missing content is carried over from the stored script. The row
        // is then updated before SynchronizeAsync so the sync sees the new state, and updated
        // again after UpdateScript to store the derived fields.
        if (DatabaseFiles && !script.UsesSourceModulePath && string.IsNullOrWhiteSpace(script.Module))
        {
            await Files.ValidateResourcePathAsync(scriptPath, typeof(Script), script.Id);
            await Files.ValidateResourcePathAsync(Path.ChangeExtension(scriptPath, ".md"), typeof(Script), script.Id);
            script.Content ??= existingScript?.Content;
            if (!script.ReadOnly && string.IsNullOrWhiteSpace(script.SourceModule))
            {
                Files.ValidateText(scriptPath, script.Content);
                ConfigurationTextEncoding.Validate(script.Documentation, Path.ChangeExtension(scriptPath, ".md"));
            }

            await database.GetTable<Script>().UpdateAsync(script);
            await Files.SynchronizeAsync();
            await UpdateScript(script, existingScript);
            await database.GetTable<Script>().UpdateAsync(script);
            // After a rename, the old path's index entry is given null content before the new path
            // is indexed.
            if (scriptPathChanged && existingScript != null)
            {
                IndexContent(existingScript, null);
            }

            IndexContent(script, script.Content);

            await UpdatePermissionsAsync(context, existingScript);
            await UpdateTriggers(script, existingScript);
            await UpdateSchedules(context, existingScript);
            return await database.GetTable<Script>().GetAsync(script.Id) ?? script;
        }

        var documentationPath = Path.ChangeExtension(scriptPath, ".md");
        var documentationFileInfo = new FileInfo(documentationPath);

        // When the update is not serializing, the files on disk are authoritative: their content
        // and documentation overwrite whatever the caller sent.
        if (String.IsNullOrEmpty(script.Module) &&
            !context.Serialize &&
            !script.UsesSourceModulePath)
        {
            if (File.Exists(scriptPath))
            {
                script.Content = await fileService.ReadAllTextAsync(scriptPath);
            }

            if (documentationFileInfo.Exists)
            {
                script.Documentation = await fileService.ReadAllTextAsync(documentationPath);
            }
        }

        // A documentation file is deleted when the script now has null Documentation.
        if (documentationFileInfo.Exists && script.Documentation == null)
        {
            // Delete the file
            await fileService.DeleteFileAsync(documentationPath);
        }

        if (String.IsNullOrEmpty(script.Module) &&
            context.Serialize &&
            !script.UsesSourceModulePath)
        {
            // A rename without new content copies the text from the old file if it still exists,
            // or from the stored record otherwise. This runs before the old file is deleted
            // further down.
            if (scriptPathChanged && string.IsNullOrEmpty(script.Content))
            {
                if (existingScriptPath != null && File.Exists(existingScriptPath))
                {
                    script.Content = await fileService.ReadAllTextAsync(existingScriptPath);
                }
                else
                {
                    script.Content = existingScript!.Content;
                }
            }

            await fileService.WriteAllTextAsync(scriptPath, script.Content, false);

            if (!String.IsNullOrEmpty(script.Documentation))
            {
                await fileService.WriteAllTextAsync(documentationPath, script.Documentation, false);
            }
        }

        // The old file is removed only after the new one has been written, and only when the path
        // actually changed.
        if (existingScript != null && scriptPathChanged && !existingScript.UsesSourceModulePath)
        {
            // delete the old file
            var oldScriptPath = existingScriptPath ?? pathService.GetScriptPath(existingScript);
            if (File.Exists(oldScriptPath))
            {
                await fileService.DeleteFileAsync(oldScriptPath);
            }
        }

        await UpdateScript(script, existingScript);
        await database.GetTable<Script>().UpdateAsync(script);

        // This check is ordinal, unlike scriptPathChanged, so a rename that only changes case also
        // gets the old index entry updated with null content before the new one is written.
        if (existingScript != null && !string.Equals(script.FullPath, existingScript.FullPath, StringComparison.Ordinal))
        {
            IndexContent(existingScript, null);
        }

        // Module scripts and scripts on a source module path are indexed with null content.
        IndexContent(
            script,
            String.IsNullOrEmpty(script.Module) && !script.UsesSourceModulePath
                ? script.Content
                : null);

        await UpdatePermissionsAsync(context, existingScript);
        await UpdateTriggers(script, existingScript);
        await UpdateSchedules(context, existingScript);

        // The script is re-read so the caller gets the stored state. The in-memory item is
        // returned only if the row cannot be found.
        if (!context.Serialize)
        {
            return await database.GetTable<Script>().GetAsync(script.Id) ?? script;
        }

        // Passing the old path means schedules and triggers are serialized only when the path
        // changed.
        await SerializeScriptsAsync(script, existingScript?.FullPath);

        return await database.GetTable<Script>().GetAsync(script.Id) ?? script;
    }

    /// <summary>
    /// In database-file mode, editable non-module scripts only need a sync and a reindex. Otherwise
    /// the file is read again and UpdateScript runs with preserveMetadata so Name and Description
    /// stay, and only the listed help, parameter-set and documentation columns are written back.
    /// </summary>
    private async Task<Script> RefreshExecutableContentAsync(Script script)
    {
        if (DatabaseFiles &&
            !script.ReadOnly &&
            string.IsNullOrWhiteSpace(script.SourceModule) &&
            string.IsNullOrWhiteSpace(script.Module))
        {
            await Files.SynchronizeAsync();
            IndexContent(script, script.Content);
            return script;
        }

        var scriptPath = pathService.GetScriptPath(script);
        script.Content = await fileService.ReadAllTextAsync(scriptPath);
        await UpdateScript(script, preserveMetadata: true);
        await database.GetTable<Script>().UpdateAsync(
            script,
            nameof(Script.ParameterSets),
            nameof(Script.DefaultParameterSet),
            nameof(Script.LongDescription),
            nameof(Script.Links),
            nameof(Script.Documentation));
        IndexContent(script, script.Content);
        return await database.GetTable<Script>().GetAsync(script.Id) ?? script;
    }

    /// <summary>
    /// Scripts without a FullPath are never indexed. Callers pass null content to update the entry
    /// for a removed or non-file script.
    /// </summary>
    private void IndexContent(Script script, string? content)
    {
        if (!string.IsNullOrWhiteSpace(script.FullPath))
        {
            contentIndex.Update(script.FullPath, content);
        }
    }

    /// <summary>
    /// Moves permissions from the old path resource to the new one, for example "Ops\Deploy.ps1"
    /// becomes "automation.scripts.Ops/Deploy.ps1". Nothing happens if either path is blank or both
    /// produce the same resource string.
    /// </summary>
    private async Task UpdatePermissionsAsync(ModelOperationContext<Script> context, Script? previousItem)
    {
        if (string.IsNullOrWhiteSpace(previousItem?.FullPath) ||
            string.IsNullOrWhiteSpace(context.Item.FullPath))
        {
            return;
        }

        var previousResource = "automation.scripts." + previousItem.FullPath.Replace('\\', '/').Trim('/');
        var resource = "automation.scripts." + context.Item.FullPath.Replace('\\', '/').Trim('/');
        if (previousResource == resource)
        {
            return;
        }

        var permissionTable = database.GetTable<Permission>();
        var permissions = await permissionTable.GetByResourceAsync(previousResource);
        var changed = false;

        // Permission rows are found by the previous resource, and only those whose identifier
        // prefix matches are rewritten to point at the new resource.
        foreach (var permission in permissions.ToArray())
        {
            if (permission.Identifier == null)
            {
                continue;
            }

            var newIdentifier = MovePermissionIdentifier(permission.Identifier, previousResource, resource);
            if (newIdentifier == permission.Identifier)
            {
                continue;
            }

            permission.Identifier = newIdentifier;
            permission.Resource = resource;
            await permissionTable.UpdateAsync(permission);
            changed = true;
        }

        var roles = (await database.GetTable<Role>().GetAsync()).ToArray();
        var serializeRoles = false;
        foreach (var role in roles)
        {
            if (role.Permissions == null)
            {
                continue;
            }

            // Each role's permission list is rewritten entry by entry, and a role is saved only if
            // at least one entry changed.
            var updatedPermissions = role.Permissions
                .Select(identifier => MovePermissionIdentifier(identifier, previousResource, resource))
                .ToList();
            if (role.Permissions.SequenceEqual(updatedPermissions))
            {
                continue;
            }

            role.Permissions = updatedPermissions;
            await database.GetTable<Role>().UpdateAsync(role);
            changed = true;
            // Changes to read-only or module-owned roles are saved in the database but not
            // serialized, so a warning is logged instead.
            if (!role.ReadOnly && string.IsNullOrWhiteSpace(role.SourceModule))
            {
                serializeRoles = true;
            }
            else
            {
                logger.LogWarning(
                    "Script permissions for read-only or module-owned role {Role} moved from {PreviousResource} to {Resource}. Update the role's source configuration to preserve this change on reload.",
                    role.Name,
                    previousResource,
                    resource);
            }
        }

        // Cached claims are cleared only when a permission row or a role actually changed.
        if (changed)
        {
            await publicClient.ClearCachedClaims();
        }

        if (context.Serialize && serializeRoles)
        {
            // Only editable roles that are not owned by a module are serialized, and they are
            // keyed by Name.
            await serializer.SerializeToFileAsync(roles.Where(role => !role.ReadOnly && string.IsNullOrWhiteSpace(role.SourceModule)), role => role.Name);
        }
    }

    /// <summary>
    /// Splits the identifier at its last '/'. For example, "automation.scripts.Ops/a.ps1/read" with
    /// previous "automation.scripts.Ops/a.ps1" and new "automation.scripts.Ops/b.ps1" becomes
    /// "automation.scripts.Ops/b.ps1/read". An identifier with no '/', or with '/' only at index 0,
    /// is returned unchanged.
    /// </summary>
    private static string MovePermissionIdentifier(string identifier, string previousResource, string resource)
    {
        var separator = identifier.LastIndexOf('/');
        if (separator <= 0 ||
            !string.Equals(identifier[..separator].Replace('\\', '/'), previousResource, StringComparison.Ordinal))
        {
            return identifier;
        }

        return resource + identifier[separator..];
    }

    private void WarnForUnknownExecutionRoles(IEnumerable<string>? roles, string script)
    {
        // This check only logs; it never rejects the script.
        var unknown = database.GetTable<Role>().GetUnknownNames(roles);
        if (unknown.Length == 0)
        {
            return;
        }

        var names = string.Join(", ", unknown);
        logger.LogWarning("Script {Script} references unknown execution role(s) {RoleNames}; the script will continue without permissions from those roles.", script, names);
    }

    /// <summary>
    /// Scripts are always serialized. Schedules and triggers are serialized too unless the path is
    /// unchanged, so create and delete, which pass null, include them for any script that has a
    /// path.
    /// </summary>
    private async Task SerializeScriptsAsync(Script script, string? previousPath)
    {
        await serializer.SerializeToFileAsync<Script, string>(m => m.Name);

        if (script.FullPath == previousPath)
        {
            return;
        }

        await serializer.SerializeToFileAsync<Schedule, string>(m => m.Name);
        await serializer.SerializeToFileAsync<Trigger, string>(m => m.Name);
    }

    private async Task UpdateSchedules(ModelOperationContext<Script> context, Script? previousItem)
    {
        var script = context.Item;
        if (string.IsNullOrWhiteSpace(previousItem?.FullPath) ||
            string.IsNullOrWhiteSpace(script.FullPath))
        {
            return;
        }

        var pathChanged = !string.Equals(previousItem.FullPath, script.FullPath, StringComparison.OrdinalIgnoreCase);
        // The set is null when the script has no parsed parameters, and in that case schedules are
        // never flagged for missing parameters.
        var parameterNames = script.ScriptParameters
            ?.Select(parameter => parameter.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var schedules = (await database.GetTable<Schedule>().GetAsync())
            .Where(m => m.ScheduleActionType == ScheduleActionType.Script &&
                m.GetScriptPaths().Contains(previousItem.FullPath, StringComparer.OrdinalIgnoreCase));

        foreach (var schedule in schedules.ToArray())
        {
            // Only schedules that run a single script are checked for parameters the script no
            // longer declares. Such a schedule is passed to UpdateAsync even when the path did not
            // change and this method modified none of its fields.
            var ordinarySingleScript = schedule.GetScriptPaths().Length == 1;
            var hasMissingScriptParameter = ordinarySingleScript &&
                parameterNames != null &&
                schedule.Parameters?.Any(parameter => !parameterNames.Contains(parameter.Name)) == true;

            if (!pathChanged && !hasMissingScriptParameter)
            {
                continue;
            }

            // Both the Scripts list and the single Script field are rewritten, and the comparison
            // ignores case.
            if (pathChanged && schedule.Scripts != null)
            {
                schedule.Scripts = schedule.Scripts
                    .Select(path => string.Equals(path, previousItem.FullPath, StringComparison.OrdinalIgnoreCase) ? script.FullPath : path)
                    .ToList();
            }

            if (pathChanged && string.Equals(schedule.Script, previousItem.FullPath, StringComparison.OrdinalIgnoreCase))
            {
                schedule.Script = script.FullPath;
            }

            await scheduleService.UpdateAsync(new ModelOperationContext<Schedule>(schedule)
            {
                Serialize = context.Serialize
            });
        }
    }

    /// <summary>
    /// Repoints triggers from the previous path to the new one. New scripts, or scripts with blank
    /// paths on either side, are skipped.
    /// </summary>
    private async Task UpdateTriggers(Script script, Script? previousItem)
    {
        if (previousItem == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(previousItem.FullPath) ||
            string.IsNullOrWhiteSpace(script.FullPath))
        {
            return;
        }

        var triggers = (await database.GetTable<Trigger>().GetAsync()).Where(m => m.GetScriptPaths().Contains(previousItem.FullPath, StringComparer.OrdinalIgnoreCase));
        foreach (var trigger in triggers.ToArray())
        {
            if (trigger.Scripts != null)
            {
                trigger.Scripts = trigger.Scripts.Select(m => String.Equals(m, previousItem.FullPath, StringComparison.OrdinalIgnoreCase) ? script.FullPath : m).ToList();
            }

            if (String.Equals(trigger.Script, previousItem.FullPath, StringComparison.OrdinalIgnoreCase))
            {
                trigger.Script = script.FullPath;
            }

            // Triggers are never serialized from here. SerializeScriptsAsync writes them once the
            // path has changed.
            await triggerService.UpdateAsync(new ModelOperationContext<Trigger>(trigger)
            {
                Serialize = false
            });
        }
    }

    /// <summary>
    /// Fills parameters, parameter sets, help text and documentation from the script source. It
    /// returns early for non-module files that are not .ps1, and for updates whose content is
    /// unchanged. A null FullPath does not count as non-.ps1.
    /// </summary>
    private async Task UpdateScript(Script script, Script? existingScript = null, bool preserveMetadata = false)
    {
        if (String.IsNullOrEmpty(script.Module) && script.FullPath?.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) == false)
        {
            // Not a powershell script
            return;
        }
        else if (String.IsNullOrEmpty(script.Module) && existingScript != null)
        {
            // Check to see if content is the same
            if (script.Content?.Equals(existingScript.Content) ?? false)
            {
                // Content is the same, skip the update.
                return;
            }
        }

        // Get Description and parameter attributes
        try
        {
            // A parse failure is logged as an error, but help loading below still runs.
            var scriptParameters = parameterParser.GetParameters(script, null, false);
            script.ParameterSets = scriptParameters.ParameterSets;
            script.ScriptParameters = scriptParameters.Parameters;
            script.DefaultParameterSet = scriptParameters.DefaultParameterSet;
            // A display name from the script replaces Name unless metadata is being preserved.
            if (!preserveMetadata && scriptParameters.DisplayName != null)
            {
                script.Name = scriptParameters.DisplayName;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get parameters for script {ScriptName}", script.Name);
        }

        try
        {
            ScriptBlockHelp? help = null;

            if (String.IsNullOrEmpty(script.Module))
            {
                var path = pathService.GetScriptPath(script);

                help = scriptBlockHelpReader.GetHelp(path);

                // external MD file.
                var documentationPath = Path.ChangeExtension(path, ".md");

                // In direct-file mode, an .md file next to the script overrides Documentation.
                if (!DatabaseFiles && File.Exists(documentationPath))
                {
                    script.Documentation = await File.ReadAllTextAsync(documentationPath);
                }
            }
            else
            {
                if (script.FullPath != null)
                {
                    help = scriptBlockHelpReader.GetHelp(script.Module, script.FullPath);
                }
            }

            if (!preserveMetadata)
            {
                // Description is filled from help only when it is empty, while LongDescription and
                // Links are always replaced, even with null.
                script.Description ??= help?.Description?.Trim();
            }
            script.LongDescription = help?.LongDescription?.Trim();
            script.Links = help?.Links;

            var scriptParameters = database.GetTable<ScriptParameter>();

            var existingScriptParameters = database.Where<ScriptParameter>(m => m.ScriptId == script.Id).ToList();

            if (script.ScriptParameters != null)
            {
                foreach (var parameter in script.ScriptParameters)
                {
                    var paramHelp = help?.Parameters?.FirstOrDefault(m => m.Name.EqualsIgnoreCase(parameter.Name))?.Description;

                    if (paramHelp != null)
                    {
                        parameter.HelpText = paramHelp.Trim();
                    }

                    // Reuses the Id of a stored parameter with the same name and set. It also
                    // matches a stored "Default" set entry when the parsed parameter now belongs
                    // to a named set, so renaming Default to "ByName" keeps the same row.
                    var existingParam = existingScriptParameters.FirstOrDefault(m => m.Name.EqualsIgnoreCase(parameter.Name) && m.ParameterSet.EqualsIgnoreCase(parameter.ParameterSet) || m.Name.EqualsIgnoreCase(parameter.Name) && m.ParameterSet == "Default" && parameter.ParameterSet != "Default");
                    parameter.Id = existingParam?.Id ?? 0;
                    parameter.ScriptId = script.Id;

                    // Parameters are written only once the script has a database Id.
                    if (script.Id != 0)
                    {
                        if (parameter.Id == 0)
                        {
                            // New parameter, insert and save the ID
                            var newParam = await scriptParameters.InsertAsync(parameter);
                            parameter.Id = newParam.Id;
                        }
                        else
                        {
                            await scriptParameters.UpdateAsync(parameter);
                        }
                    }
                }

                // Stored parameters are deleted only when no parsed parameter has the same name,
                // whatever set it is in.
                foreach (var parameter in existingScriptParameters)
                {
                    if (script.ScriptParameters.All(m => !m.Name.EqualsIgnoreCase(parameter.Name)))
                    {
                        await database.DeleteAsync(parameter);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Help failures are logged at debug level only, and the parameter work done above is
            // kept.
            logger.LogDebug(ex, "Failed to get help for script {ScriptName}", script.Name);
        }
    }

    [Permission("automation.scripts", "read")]
    public async Task<Script?> Get(LongRequest id)
    {
        return await database.GetTable<Script>().GetAsync(id);
    }

    [Permission("automation.scripts", "read")]
    public async Task<IEnumerable<Script>> GetAll()
    {
        return await database.GetTable<Script>().GetAsync();
    }

    [PermissibleResource("automation.scripts", "read")]
    public async Task<Script?> GetByName(StringRequest name)
    {
        await Task.CompletedTask;

        // Looks the script up by name through the table helper; there is no asynchronous work.
        return database.GetTable<Script>().GetScript(name.Value);
    }

    [PermissibleResource("automation.scripts", "read")]
    public string RenderScriptDocumentation(Script script)
    {
        if (script.Documentation == null)
        {
            return String.Empty;
        }

        // This has to happen at the application level because the variables could be decrypted here.
        var variables = database.GetTable<Variable>().ToList().OrderByDescending(v => v.Name.Length);

        var content = script.Documentation;

        foreach (var override_ in variables)
        {
            // Replacement ignores case, and a variable with a null DisplayValue is removed from
            // the text.
            content = content.Replace("$" + override_.Name, override_.DisplayValue ?? String.Empty, StringComparison.OrdinalIgnoreCase);
        }

        // A new pipeline with the advanced Markdig extensions is built on each call to render the
        // substituted markdown to HTML.
        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        return Markdig.Markdown.ToHtml(content, pipeline);
    }
}
