/*
 * Keeps script records, their .ps1 files on disk, companion .md documentation files and the
 * serialized configuration in step for create, update, delete and read requests. Create, update
 * and delete each pause the configuration watcher for the whole call. They then resolve folder and
 * path, write or remove files, and refresh parameter and help metadata through UpdateScript before
 * storing the row. When the request's Serialize flag is set, they rewrite the script, schedule and
 * trigger configuration. An update also repoints schedules and triggers that referenced the
 * script's old full path.
 */
using System.IO;
using System.Management.Automation;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation.Services;

/// <summary>
/// Registered as transient, so each resolution gets a fresh instance; every public member also
/// carries its own permission on automation.scripts.
/// </summary>
[Service(typeof(IModelService<Script>), ServiceLifetime.Transient, true)]
[Authorize]
public class ScriptService : IModelService<Script>
{
    private readonly IDatabase _database;
    private readonly IFileService _fileService;
    private readonly IPowerShellSerializer _serializer;
    private readonly ScriptParameterParser _parameterParser;
    private ILogger<ScriptService> _logger;
    private readonly IConfigurationSystemWatcher _configurationSystemWatcher;
    private readonly IPathService _pathService;
    /// <summary>
    /// The schedule and trigger services are used only to repoint entries whose Script value still
    /// holds a renamed script's old full path.
    /// </summary>
    private readonly IModelService<Schedule> _scheduleService;
    private readonly IModelService<Trigger> _triggerService;

    public ScriptService(IDatabase database, IFileService fileService, IPowerShellSerializer serializer, ScriptParameterParser parameterParser,
        ILogger<ScriptService> logger, IConfigurationSystemWatcher configurationSystemWatcher, IPathService pathService, IModelService<Schedule> scheduleService,
        IModelService<Trigger> triggerService)
    {
        _database = database;
        _fileService = fileService;
        _serializer = serializer;
        _parameterParser = parameterParser;
        _logger = logger;
        _configurationSystemWatcher = configurationSystemWatcher;
        _pathService = pathService;
        this._scheduleService = scheduleService;
        this._triggerService = triggerService;
    }

	[Permission("automation.scripts", "create")]
    public async Task<Script> CreateAsync(ModelOperationContext<Script> context)
    {
        // The using scope disposes at method exit, so the pause spans the file writes, the
        // metadata refresh and the database insert below.
        using var scope = _configurationSystemWatcher.Pause();

        var script = context.Item;

        // Module-backed scripts skip all path derivation and file writing and are handled by
        // ProcessModule instead.
        if (script.Module != null)
        {
            return await ProcessModule(context);
        }
        else
        {
            // The folder is inferred from the directory part of FullPath. For example,
            // "Reports/Daily.ps1" looks up a folder whose Path is "Reports". FolderPath is set
            // even when no folder matches and FolderId stays null.
            if (script.FolderId == null && script.FullPath != null)
            {
                var path = script.FullPath;
                script.FolderId =  _database.Folders.Where(m => m.Path == Path.GetDirectoryName(path)).FirstOrDefault()?.Id;
                script.FolderPath = Path.GetDirectoryName(path);
            }

            // In the reverse case, a known folder with no path gives FullPath as the folder path
            // joined with the script name.
            if (script.FolderId != null && script.FullPath == null)
            {
                var folder = _database.Folders.Get(script.FolderId.Value);
                if (folder == null)
                {
                    throw new Exception($"Folder not found.");
                }

                // Just use the name and full path as is because it must be unique
                script.FullPath = Path.Combine(folder.Path, script.Name);
            }

            if (script.Name == null)
            {
                throw new Exception($"Script name is required.");
            }

            // With no folder and no path, the name becomes the path. For example, Name "Cleanup"
            // gives "Cleanup", and the extension step below turns it into "Cleanup.ps1". A name
            // such as "Cleanup.txt" keeps its extension, so UpdateScript later skips parameter and
            // help parsing for it.
            if (script.FullPath == null)
            {
                script.FullPath = script.Name;
            }
            
            if (!Path.HasExtension(script.FullPath))
            {
                script.FullPath += ".ps1";
            }

            if (script.Module.IsNullOrEmpty())
            {
                var path = _pathService.GetScriptPath(script);

                // A file already at the resolved path takes precedence: its text replaces any
                // supplied content and nothing is written.
                if (File.Exists(path))
                {
                    // We get into this situation when we import from the file system
                    // when we need to update the native system and not write the content

                    script.Content = await File.ReadAllTextAsync(path);
                }
                else
                {
                    // Empty content is replaced by a placeholder so the new file is never empty.
                    // Documentation goes to a sibling file with the same base name and a .md
                    // extension.
                    if (string.IsNullOrEmpty(script.Content))
                    {
                        script.Content = "# Script contents";
                    }
                    await _fileService.WriteAllTextAsync(path, script.Content);

                    if (script.Documentation.IsNotNullOrEmpty())
                    {
                        var docPath = Path.ChangeExtension(path, ".md");
                        await _fileService.WriteAllTextAsync(docPath, script.Documentation);
                    }
                }
                
                // Parameters, help and documentation are filled onto the object before the insert,
                // so they are stored with the new row.
                await UpdateScript(script);

                script = await _database.GetTable<Script>().InsertAsync(script);

                // Without Serialize, only the file and database row change and the configuration
                // files are left as they were.
                if (context.Serialize)
                {
                    await SerializeScriptsAsync();
                }

                return script;
            }
            else
            {
                return await _database.Scripts.InsertAsync(script);
            }
        }
    }

    private async Task<Script> ProcessModule(ModelOperationContext<Script> context)
    {
        var script = context.Item;
        // Need to insert the script first. This will generate an ID.
        
        script = await _database.GetTable<Script>().InsertAsync(script);

        // UpdateScript now sees the Id assigned by the insert, so each parsed parameter's ScriptId
        // points at the new row.
        await UpdateScript(script);

        // Now update the script again with all the help content. We could combine these into
        // one transaction but this is OK.
        await _database.GetTable<Script>().UpdateAsync(script);

        if (context.Serialize)
        {
            await SerializeScriptsAsync();
        }

        return script;
    }

    [Permission("automation.scripts", "delete")]
    public async Task DeleteAsync(ModelOperationContext<Script> context)
    {
        // Record some entry so that we don't need to reload the scripts
        using var scope = _configurationSystemWatcher.Pause();
        var script = context.Item;

        // Only non-module scripts own files on disk. The .md file is removed only when the passed
        // item carries documentation text.
        if (script.Module == null)
        {
            var path = _pathService.GetScriptPath(script);

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            if (script.Documentation.IsNotNullOrEmpty())
            {
                var docPath = Path.ChangeExtension(path, ".md");
                if (File.Exists(docPath))
                {
                    File.Delete(docPath);
                }
            }
        }

        // The row is deleted whether or not any file existed.
        await _database.Scripts.DeleteAsync(script);

        if (context.Serialize)
        {
            await SerializeScriptsAsync();
        }
    }

    [Permission("automation.scripts", "update")]
    public async Task<Script> UpdateAsync(ModelOperationContext<Script> context)
    {
        // Record some entry so that we don't need to reload the scripts
        using var scope = _configurationSystemWatcher.Pause();

        var script = context.Item;
        
        // The stored row is read first so its old FullPath can be compared with the incoming one.
        var existing = await _database.GetTable<Script>().GetAsync(script.Id);

        if (script.Folder == null && script.FullPath != null)
        {
            var path = script.FullPath;
            script.FolderId =  _database.Folders.Where(m => m.Path == Path.GetDirectoryName(path)).FirstOrDefault()?.Id;
            script.FolderPath = Path.GetDirectoryName(path);
        }

        // A supplied folder keeps the file name but replaces the directory. For example,
        // Folder.Path "Ops" with FullPath "Reports/Daily.ps1" gives "Ops/Daily.ps1".
        if (script.Folder != null)
        {
            script.FullPath = Path.Combine(script.Folder.Path, Path.GetFileName(script.FullPath));
            script.FolderId = script.Folder.Id;
        }

        // Update the name and save the file
        var scriptPath = _pathService.GetScriptPath(script);
        var documentationPath = Path.ChangeExtension(scriptPath, ".md");
        var fi = new FileInfo(documentationPath);

        // The .md file is deleted only when Documentation is null. An empty string leaves an
        // existing file in place, and it is not rewritten below.
        if (fi.Exists && script.Documentation == null)
        {
            fi.Delete();
        }

        // On a move or rename, the file at the old path is removed, whatever the Serialize flag.
        if (script.FullPath != existing.FullPath)
        {
            var originalPath = _pathService.GetScriptPath(existing);
            if (File.Exists(originalPath))
            {
                File.Delete(originalPath);
            }
        }

        // New script and documentation content reaches disk only for non-module scripts and only
        // when Serialize is set.
        if (script.Module.IsNullOrEmpty() && context.Serialize)
        {
            await _fileService.WriteAllTextAsync(scriptPath, script.Content);

            if (script.Documentation.IsNotNullOrEmpty())
            {
                await _fileService.WriteAllTextAsync(documentationPath, script.Documentation);
            }
        }

        await UpdateScript(script);
        // Triggers and schedules must be repointed before the row update below. They find their
        // references by reading the stored row, which still holds the old FullPath. After the
        // update they would match nothing.
        await UpdateTriggers(new ModelOperationContext<Script>(script) { Serialize = context.Serialize });
        await UpdateSchedules(new ModelOperationContext<Script>(script) { Serialize = context.Serialize });

        await _database.GetTable<Script>().UpdateAsync(script);

        if (context.Serialize)
        {
            await SerializeScriptsAsync();
        }

        // The row is re-read so the caller receives the stored state rather than the passed
        // object.
        var updated = await _database.GetTable<Script>().GetAsync(script.Id);

        return updated;
    }

    private async Task SerializeScriptsAsync()
    {
        // This will update outstanding changes to reflect the current job schedules
        await _serializer.SerializeToFileAsync<Script, string>(m => m.Name);
        await _serializer.SerializeToFileAsync<Schedule, string>(m => m.Name);
        await _serializer.SerializeToFileAsync<Trigger, string>(m => m.Name);
    }

    private async Task UpdateSchedules(ModelOperationContext<Script> context)
    {
        var script = context.Item;
        var existingScript = _database.GetTable<Script>().FirstOrDefault(m => m.Id == script.Id);

        // The matches are materialized with ToArray before each schedule is saved through the
        // schedule service with the same Serialize flag.
        foreach(var schedule in (await _database.GetTable<Schedule>().WhereAsync(m => m.Script == existingScript.FullPath)).ToArray())
        {
            schedule.Script = script.FullPath;
            await _scheduleService.UpdateAsync(new ModelOperationContext<Schedule>(schedule) { Serialize = context.Serialize } );
        }
    }

    private async Task UpdateTriggers(ModelOperationContext<Script> context)
    {
        var script = context.Item;
        var existingScript = _database.GetTable<Script>().FirstOrDefault(m => m.Id == script.Id);

        // Triggers are repointed the same way as schedules, one update per trigger that matched
        // the old path.
        foreach(var trigger in (await _database.GetTable<Trigger>().WhereAsync(m => m.Script == existingScript.FullPath)).ToArray())
        {
            trigger.Script = script.FullPath;
          
            await _triggerService.UpdateAsync( new ModelOperationContext<Trigger>(trigger) { Serialize = context.Serialize } );
        }
    }

    private async Task UpdateScript(Script script)
    {
        // Parsing runs only for module scripts or .ps1 files; any other extension leaves the
        // metadata untouched.
        if (script.Module == null && !script.FullPath.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The parameter parse and the help read sit in separate try blocks, so a parse failure is
        // logged as an error and help is still attempted. Help failures are logged only at debug
        // level.
        try
        {
            var parameters = _parameterParser.GetParameters(script);
            script.ParameterSets = parameters.ParameterSets;
            script.ScriptParameters = parameters.Parameters;
            script.DefaultParameterSet = parameters.DefaultParameterSet;

            // A display name declared in the script overrides the stored Name.
            if (parameters.DisplayName != null)
            {
                script.Name = parameters.DisplayName;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get parameters for script {ScriptName}", script.Name);
        }

        try
        {
            ScriptBlockHelp? help = null;

            if (script.Module == null)
            {
                // Load help
                var path = _pathService.GetScriptPath(script);
                help = Universal.Server.Utilities.ScriptBlockHelpReader.GetHelp(path);

                var documentationPath = Path.ChangeExtension(path, ".md");
                if (File.Exists(documentationPath))
                {
                    script.Documentation = await File.ReadAllTextAsync(documentationPath);
                }
            }
            else
            {
                help = Universal.Server.Utilities.ScriptBlockHelpReader.GetHelp(script.Module, script.FullPath);
            }

            // Description is filled only when empty, so a user-set description survives.
            // LongDescription and Links are always replaced, even with null.
            script.Description ??= help?.Description?.Trim();
            script.LongDescription = help?.LongDescription?.Trim();
            script.Links = help?.Links;

            // Stored parameter rows are matched to parsed parameters by name without regard to
            // case, so their Ids are reused. For example, stored "ComputerName" with Id 12 and
            // parsed "computername" gives the parsed parameter Id 12. Unmatched parameters get Id
            // 0.
            var helpParameters = _database.Where<ScriptParameter>(m => m.ScriptId == script.Id).ToList();

            foreach (var parameter in script.ScriptParameters)
            {
                // Help text overwrites a parameter's text only when the help block documents that
                // parameter.
                var helpText = help?.Parameters.FirstOrDefault(m => m.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase))?.Description;

                if (helpText != null)
                {
                    parameter.HelpText = helpText;
                }

                var existingHelp = helpParameters.FirstOrDefault(m => m.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase));
                parameter.Id = existingHelp?.Id ?? 0; // We had a problem here with detached entities because we had an ID but it wasn't attached

                parameter.ScriptId = script.Id;
            }

            // Delete anything missing
            foreach (var parameter in helpParameters)
            {
                // Stored rows whose name matches no parsed parameter exactly are deleted.
                if (script.ScriptParameters.All(m => m.Name != parameter.Name))
                {
                    await _database.DeleteAsync(parameter);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to get help for script {ScriptName}", script.Name);
        }
    }

    [Permission("automation.scripts", "read")]
    public async Task<Script> Get(LongRequest id)
    {
        // The request wrapper is cast to the numeric key; the result is whatever the table returns
        // for that Id.
        var script = await _database.GetTable<Script>().GetAsync((long)id);
        return script;
    }

    [Permission("automation.scripts", "read")]
    public async Task<IEnumerable<Script>> GetAll()
    {
        // Every stored script is returned, with no filtering by folder or module.
        var scripts = await _database.GetTable<Script>().GetAsync();
        return scripts;
    }
}
