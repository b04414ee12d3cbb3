using System.Collections.Concurrent;
using System.Collections;
using System.Buffers;
using System.Data;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using AntDesign.TableModels;
using AntDesign;
using Cronos;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Grpc.Core;
using Hangfire;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Git;
using PowerShellUniversal.Platform;

using Universal.Server.Middleware;
using Universal.Server.Utilities;
using UniversalAutomation;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Role = PowerShellUniversal.Role;
using Identity = PowerShellUniversal.Identity;
using Trigger = PowerShellUniversal.Trigger;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Permission = PowerShellUniversal.Permission;
using Tag = PowerShellUniversal.Tag;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    async Task<ExecutionEnvironment> SaveEnvironmentAsync(ManagementItem input, ExecutionEnvironment existing, Func<string, bool> changes)
    {
        var value = input.Environment ?? throw AdminGrpc.Invalid("RequiredFields");
        // The edit is applied to a clone, so a failed validation leaves the cached existing object
        // untouched.
        var environment = existing?.Clone() ?? new ExecutionEnvironment();

        environment.Id = existing?.Id ?? 0;

        if (changes("name"))
        {
            environment.Name = input.Resource.Name;
        }

        if (changes("description"))
        {
            environment.Description = input.Description;
        }

        if (changes("type"))
        {
            if (!Enum.TryParse(value.Type, out EnvironmentType type) || !Enum.IsDefined(type))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            environment.Type = type;
        }

        if (changes("powershell_version"))
        {
            environment.PowerShellVersion = Empty(value.PowershellVersion);
        }

        if (changes("virtual"))
        {
            environment.Virtual = value.Virtual;
        }

        if (changes("minimal"))
        {
            environment.Minimal = value.Minimal;
        }

        if (changes("disabled"))
        {
            environment.Disabled = value.Disabled;
        }

        if (changes("path"))
        {
            environment.Path = value.Path;
        }

        if (changes("arguments"))
        {
            environment.Arguments = value.Arguments;
        }

        if (changes("container_image_url"))
        {
            environment.ContainerImageUrl = Empty(value.ContainerImageUrl);
        }

        if (changes("container_image_tag"))
        {
            environment.ContainerImageTag = Empty(value.ContainerImageTag);
        }

        if (changes("container_pull"))
        {
            environment.ContainerPull = value.ContainerPull;
        }

        if (changes("modules"))
        {
            environment.Modules = value.Modules.ToList();
        }

        if (changes("variables"))
        {
            environment.Variables = value.Variables.ToList();
        }

        if (changes("module_paths"))
        {
            environment.PSModulePath = value.ModulePaths.ToList();
        }

        if (changes("disable_implicit_win_compat"))
        {
            environment.DisableImplicitWinCompat = value.DisableImplicitWinCompat;
        }

        if (changes("max_runspaces"))
        {
            environment.MaxRunspaces = value.MaxRunspaces;
        }

        if (changes("saturation_threshold"))
        {
            environment.RunspaceSaturationWarningThresholdPercent = value.SaturationThreshold;
        }

        if (changes("saturation_duration"))
        {
            environment.RunspaceSaturationWarningDurationSeconds = value.SaturationDuration;
        }

        if (changes("max_virtual_memory"))
        {
            environment.MaxVirtualMemory = value.MaxVirtualMemory;
        }

        if (changes("persistent_runspace"))
        {
            environment.PersistentRunspace = value.PersistentRunspace;
        }

        if (changes("startup_scripts"))
        {
            environment.StartupScript = value.StartupScripts.ToList();
        }

        if (changes("process_startup_script"))
        {
            environment.ProcessStartupScript = Empty(value.ProcessStartupScript);
        }

        if (changes("credential"))
        {
            environment.Credential = Empty(value.Credential);
        }

        if (changes("verb"))
        {
            environment.Verb = Empty(value.Verb);
        }

        if (changes("recycle_schedule"))
        {
            environment.RecycleSchedule = Empty(value.RecycleSchedule);
        }

        // These checks run on the merged result, so values kept from the stored environment are
        // validated too. The threshold must be 1 to 100, at least one runspace is required, and a
        // container needs a PowerShell version.
        if (environment.MaxRunspaces < 1
            || environment.RunspaceSaturationWarningThresholdPercent is < 1 or > 100
            || environment.RunspaceSaturationWarningDurationSeconds < 1
            || environment.MaxVirtualMemory < 0
            || (environment.Type == EnvironmentType.Container && string.IsNullOrWhiteSpace(environment.PowerShellVersion)))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        // An empty schedule means no recycling. Otherwise it must be a valid cron expression.
        if (!string.IsNullOrWhiteSpace(environment.RecycleSchedule))
        {
            try
            {
                CronExpression.Parse(environment.RecycleSchedule);
            }
            catch (CronFormatException)
            {
                throw AdminGrpc.Invalid("CronInvalidExpression");
            }
        }

        return existing == null
            ? await Environments.CreateAsync(environment)
            : await Environments.UpdateAsync(environment);
    }

    async Task<Tag> SaveTagAsync(ManagementItem input, Tag existing, Func<string, bool> changes)
    {
        // Only the name and the dashboard flag are rebuilt here. The dashboard flag is kept from
        // the existing tag, or false for a new one.
        var tag = new Tag
        {
            Name = input.Resource.Name,
            DashboardTag = existing?.DashboardTag ?? false
        };

        var persisted = existing == null
            ? await Repository.InsertAsync(tag)
            : await Repository.UpdateAsync(tag);

        // Script links are fully replaced: all current links are deleted, then the requested paths
        // are inserted once each, ignoring case.
        if (changes("scripts"))
        {
            foreach(var item in persisted.ScriptPaths)
            {
                await Repository.DeleteAsync(item);
            }

            foreach(var item in input.Tag.Scripts.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                await Repository.InsertAsync(new PowerShellUniversal.ScriptTag
                {
                    ScriptTagId = persisted.Id,
                    Path = item
                });
            }
        }

        return persisted;
    }

    async Task<Role> SaveRoleAsync(ManagementItem input, Role existing, Func<string, bool> changes)
    {
        var role = new Role
        {
            Name = input.Resource.Name
        };

        if (changes("permissions"))
        {
            // Script permissions carry the resource prefix. The prefix is removed to get the
            // script id. Every script id must exist, otherwise the whole role is rejected.
            // Duplicates are removed case-insensitively before ToDictionary, which would otherwise
            // throw.
            var resources = input.Role.Permissions
                .Select(item => item.Resource)
                .Where(IsScriptPermissionResource)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(item => item[PermissionRolePrefix.Length..], StringComparer.OrdinalIgnoreCase);
            var unknown = resources.Keys
                .Where(id => !PowerShellUniversal.ScheduledJobUtilities.ScriptExists(id))
                .ToArray();

            if (unknown.Length != 0)
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            // Only the root permission, the script wildcard and known script permissions are kept.
            // Any other resource is silently dropped. Resources shorter than the prefix reach the
            // slice and would throw.
            role.Permissions = input.Role.Permissions
                .Where(item => item.Resource.Equals("automation.root", StringComparison.OrdinalIgnoreCase)
                    || item.Resource.Equals("automation.scripts.*", StringComparison.OrdinalIgnoreCase)
                    || resources.ContainsKey(item.Resource[PermissionRolePrefix.Length..]))
                .ToList();

            var folders = role.Permissions.Where(item => ScheduledJobUtilities.FolderPathRegex.IsMatch(item.Resource)).ToArray();
            // The first nine characters of Access are skipped. The rest is lower-cased and becomes
            // the folder rule's access. Rules with nothing after those nine characters are
            // skipped.
            var rules = folders
                .Select(item => new
                {
                    Path = item.Resource,
                    Access = item.Access[9..].ToLowerInvariant()
                })
                .Where(item => item.Access.Length != 0)
                .ToArray();
            // Each folder path appears at most once among the errors, with the first invalid
            // access reported. Valid access values are *, read, create, update, delete and
            // execute.
            var errors = rules
                .Where(item => !IsFolderScopeAccess(item.Access))
                .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .Select(item => new
                {
                    item.Key,
                    item.First().Access
                })
                .ToArray();
            var messages = folders.Select(item => PowerShellUniversal.Permission.GetInvalidAccessError(item.Resource, item.Access[9..])).Where(item => item != null).Distinct().ToArray();

            role.FolderScopeRules = rules.Select(item => new PowerShellUniversal.Data.FolderScopeRule { Path = item.Path, Access = item.Access }).ToList();
            role.FolderScopeRuleErrors = errors.Select(item => (item.Key, item.Access)).ToList();
            role.FolderScopeRuleMessages = [.. messages];
        }
        else
        {
            // When permissions are not being changed, everything is copied from the existing role
            // so that the rebuilt Role keeps its permissions and folder rules. For a new role the
            // lists are empty, and the error lists are null.
            role.Permissions = existing?.Permissions?.ToList() ?? [];
            role.FolderScopeRules = existing?.FolderScopeRules?.ToList() ?? [];
            role.FolderScopeRuleErrors = existing?.FolderScopeRuleErrors?.ToList();
            role.FolderScopeRuleMessages = existing?.FolderScopeRuleMessages?.ToList();
        }

        return existing == null
            ? await Repository.InsertAsync(role)
            : await Repository.UpdateAsync(role);
    }

    Identity SaveIdentity(ManagementItem input, Identity existing, Func<string, bool> changes, SaveManagementRequest request, ServerCallContext context)
    {
        var value = input.Identity ?? throw AdminGrpc.Invalid("RequiredFields");

        AuthorizeIdentityEdit(value, existing, changes, request, context);

        // This starts from a fresh object and copies every field that this request cannot edit.
        // Any new Identity property left out of this list would be reset on update.
        var identity = new Identity
        {
            Id = existing?.Id ?? 0,
            Name = existing?.Name,
            RoleName = existing?.RoleName,
            CredentialVault = existing?.CredentialVault,
            Source = existing?.Source ?? IdentitySource.PowerShellUniversal,
            Settings = existing?.Settings,
            Theme = existing?.Theme,
            JobColumns = existing?.JobColumns,
            JobStatuses = existing?.JobStatuses,
            PasswordLastSet = existing?.PasswordLastSet,
            System = existing?.System ?? false,
            ExcludedScripts = existing?.ExcludedScripts,
            SelectedScripts = existing?.SelectedScripts,
            DaldevelAccount = existing?.DaldevelAccount ?? false
        };

        if (changes("name"))
        {
            identity.Name = input.Resource.Name;
        }

        if (changes("roles"))
        {
            // Roles are matched by name, case-sensitively. Unnamed roles are treated as empty
            // strings. An empty role list is stored as null.
            var roles = Repository.Get<Role>().Select(item => item.Name ?? "").ToHashSet(StringComparer.Ordinal);
            if (value.Roles.Any(role => !roles.Contains(role)))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            identity.Roles = value.Roles.Count == 0 ? null : value.Roles;
        }

        if (changes("local_account"))
        {
            identity.LocalAccount = value.LocalAccount;
        }

        // The vault is updated only for local accounts. Otherwise CredentialVault keeps its
        // existing value. The vault name must exactly match a vault known to SecretManager.
        if (identity.LocalAccount && changes("vault"))
        {
            if (!SecretManager.GetVaults().Any(vault => vault.Name == value.Vault))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            identity.CredentialVault = value.Vault;
        }

        // A password is accepted only when "password" is in the change set, the account is local
        // and the complexity check passes. All three failures report the same error.
        if (request.HasPassword)
        {
            if (!changes("password")
                || !identity.LocalAccount
                || !IdentityService.ValidatePasswordComplexity(request.Password))
            {
                throw AdminGrpc.Invalid("PasswordsNotComplexEnough");
            }

            identity.Password = request.Password;
        }

        // A local account needs a fresh password whenever its stored credential key would change.
        // That happens on create, on switching to a local account, on a rename, or on a vault
        // change. The names are compared case-sensitively, so renaming "bob" to "Bob" also
        // requires a password.
        var credentialChanged = identity.LocalAccount
            && (existing == null
                || !existing.LocalAccount
                || !string.Equals(identity.Name, existing.Name, StringComparison.Ordinal)
                || !string.Equals(identity.CredentialVault, existing.CredentialVault, StringComparison.Ordinal));

        if (credentialChanged && !request.HasPassword)
        {
            throw AdminGrpc.Invalid("PasswordsNotComplexEnough");
        }

        if (existing == null)
        {
            return IdentityService.CreateIdentity(identity);
        }

        IdentityService.UpdateIdentity(identity);
        return identity;
    }

    void AuthorizeIdentityEdit(ManagementIdentitySettings value, Identity existing, Func<string, bool> changes, SaveManagementRequest request, ServerCallContext context)
    {
        var user = context.GetHttpContext().User;
        var current = Context.Current;
        // Integrated calls and administrators skip every check below. For this to be an integrated
        // call, the marker service must be registered and the header must say exactly "true".
        if (IsIntegratedCall(context) || user.IsInRole("Administrator"))
        {
            return;
        }

        // System identities are locked for everyone except administrators and integrated calls. An
        // identity counts as system if its System flag is set or if it is named "System", ignoring
        // case.
        if (existing != null && (existing.System || string.Equals(existing.Name, "System", StringComparison.OrdinalIgnoreCase)))
        {
            throw IdentityEditDenied();
        }

        if (changes("roles"))
        {
            var held = new HashSet<string>(existing?.Roles ?? [], StringComparer.OrdinalIgnoreCase);
            // Only roles the target does not already hold are checked. Each new role must also be
            // held by the caller, so a non-administrator cannot grant roles they lack. Roles the
            // target already holds can be kept or removed freely.
            if (value.Roles.Where(role => !held.Contains(role)).Any(role => !user.IsInRole(role)))
            {
                throw IdentityEditDenied();
            }
        }

        // Editing the login name or the local-account flag of an existing identity, or setting its
        // password, is allowed only for the identity itself. The caller matches if the name equals
        // either the HTTP user's name or the ambient Context user's name, ignoring case.
        var privilegedEdit = IsCaller(existing?.Name, user.Identity?.Name) || IsCaller(existing?.Name, current?.Identity?.Name);
        if (existing != null && (changes("name") || changes("local_account")) && !privilegedEdit)
        {
            throw IdentityEditDenied();
        }

        if (request.HasPassword && existing != null && !privilegedEdit)
        {
            throw IdentityEditDenied();
        }
    }

    /// <summary>
    /// A blank or null identity name never matches. Because of this, a new identity (existing is
    /// null) never counts as the caller.
    /// </summary>
    static bool IsCaller(string identity, string caller)
    {
        return !string.IsNullOrWhiteSpace(identity)
            && string.Equals(identity, caller, StringComparison.OrdinalIgnoreCase);
    }

    static bool IsIntegratedCall(ServerCallContext context)
    {
        var httpContext = context.GetHttpContext();
        // Both conditions are required. Without the registered marker, a client could claim
        // integrated status just by sending the header.
        return httpContext.RequestServices.GetService<IntegratedGrpcHostMarker>() != null
            && context.RequestHeaders.Any(header => header.Key == "psu-integrated" && header.Value == "true");
    }

    static RpcException IdentityEditDenied()
    {
        return new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    async Task<Trigger> SaveTriggerAsync(ManagementItem input, Trigger existing, Func<string, bool> changes, SaveManagementRequest request, ServerCallContext context)
    {
        var value = input.Trigger ?? throw AdminGrpc.Invalid("RequiredFields");
        var trigger = existing?.Clone() ?? new Trigger { Type = TaskTrigger.Task };

        trigger.Name = input.Resource.Name;

        if (changes("script"))
        {
            trigger.ScriptName = PowerShellUniversal.TriggerValidation.NormalizeScriptName(value.Script);
        }

        // New script parameters discard the stored watcher properties. They are rebuilt below only
        // when "watchers" also changes.
        if (changes("script_parameters"))
        {
            trigger.ScriptParameters = value.ScriptParameters;
            trigger.ChangeWatcherProperties = null;
        }

        if (changes("environment"))
        {
            trigger.Environment = Empty(value.Environment);
        }

        if (changes("run_as_user"))
        {
            trigger.RunAsUser = value.RunAsUser;
        }

        if (changes("script_timeout"))
        {
            trigger.ScriptTimeout = value.ScriptTimeout;
        }

        if (changes("trigger_throttle"))
        {
            // A throttle below one falls back to 30. The result must still parse as a TimeSpan or
            // the request fails.
            trigger.TriggerThrottle = value.TriggerThrottle >= 1 ? value.TriggerThrottle : 30;
        }

        if (changes("throttle_limit"))
        {
            trigger.ThrottleLimit = value.ThrottleLimit;
        }

        // If "enabled" is not in the change set, the existing state is kept, or true for a new
        // trigger.
        var enabled = changes("enabled") ? value.Enabled : existing?.Enabled ?? true;
        if (!TimeSpan.TryParse(trigger.TriggerThrottle, out _) || trigger.ThrottleLimit < 1)
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        if (changes("type"))
        {
            if (!Enum.TryParse(value.Type, out TaskTrigger type) || !Enum.IsDefined(type))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            trigger.Type = type;
        }

        // Scheduling fields are taken as a group, and only when the client sent them. Change
        // watchers ignore them.
        if (trigger.Type != TaskTrigger.ChangeWatcher && request.SchedulingFieldsSent)
        {
            trigger.Schedule = Empty(value.Schedule);
            trigger.Seconds = value.Seconds;
            trigger.UtcStartDate = value.UtcStartDate.ToDateTime();
            trigger.UtcEndDate = value.UtcEndDate.ToDateTime();
            trigger.RepeatDuration = value.RepeatDuration;
            trigger.RepeatInterval = value.RepeatInterval;
        }

        if (trigger.Type == TaskTrigger.Schedule && !string.IsNullOrWhiteSpace(trigger.Schedule))
        {
            try
            {
                CronExpression.Parse(trigger.Schedule);
            }
            catch (CronFormatException)
            {
                throw AdminGrpc.Invalid("CronInvalidExpression");
            }
        }

        if (trigger.Type == TaskTrigger.ChangeWatcher && changes("watchers"))
        {
            trigger.ChangeWatcherProperties = new ChangeWatcherProperties
            {
                Paths = value.Watchers.Select(item => new PowerShellUniversal.Path
                {
                    Environment = Empty(item.Environment),
                    Filter = Empty(item.Filter),
                    FilePath = item.FilePath,
                    IncludeSubdirectories = item.IncludeSubdirectories,
                    NotifyFilters = item.NotifyFilters
                }).ToList()
            };
        }

        // Schedule, recurring and delay triggers drop their watchers. Change watchers take their
        // paths from the properties, or none if no properties are set.
        switch (trigger.Type)
        {
            case TaskTrigger.Schedule:
                trigger.CronExpressionDescriptor = !string.IsNullOrWhiteSpace(trigger.Schedule) ? PowerShellUniversal.CronDescriptor.GetDescription(trigger.Schedule) : "";
                trigger.BuildArguments = false;
                Repository.Delete(trigger.Watchers);
                break;
            case TaskTrigger.Recurring:
            case TaskTrigger.Delay:
                trigger.BuildArguments = false;
                Repository.Delete(trigger.Watchers);
                break;
            case TaskTrigger.ChangeWatcher:
                trigger.Watchers = trigger.ChangeWatcherProperties?.Paths ?? [];
                break;
        }

        if (existing == null)
        {
            var created = await Repository.InsertAsync(trigger);
            PowerShellUniversal.ScheduledJobUtilities.SetTaskTrigger(created, enabled);
            return created;
        }

        await Repository.UpdateAsync(trigger);
        // After an update the trigger is re-read so that scheduling sees the persisted row. If the
        // re-read finds nothing, the object held in memory is used instead.
        var updated = Repository.Get<Trigger>().FirstOrDefault(item => item.Id == existing.Id) ?? trigger;
        // A disabled trigger is paused rather than unscheduled.
        if (!enabled)
        {
            PowerShellUniversal.ScheduledJobUtilities.Pause(updated);
        }
        else
        {
            PowerShellUniversal.ScheduledJobUtilities.SetTaskTrigger(updated, enabled);
        }

        return updated;
    }

    /// <summary>
    /// Blank or whitespace-only values are stored as null, so a field can be cleared by sending an
    /// empty string.
    /// </summary>
    static string Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    async Task<IEnumerable<CacheItem>> CacheModelsAsync(ServerCallContext context, string search)
    {
        using var scope = IntegratedAuthCache.CreateContextScope(context.GetHttpContext().User);
        var items = await CacheService.GetCacheDataAsync(new CacheItem
        {
            SecurityContextId = scope.Context.Id,
            Key = string.IsNullOrWhiteSpace(search) ? null : $"*{search}*"
        }, false);

        return items.ToList();
    }

    async Task<Computer> SaveComputerAsync(ManagementItem input)
    {
        var computer = new Computer
        {
            Name = input.Resource.Name,
            Type = ComputerType.Client,
            Status = ComputerStatus.Disconnected
        };

        return await Repository.InsertAsync(computer);
    }

    async Task<ComputerGroup> SaveComputerGroupAsync(ManagementItem input, ComputerGroup existing, Func<string, bool> changes)
    {
        var group = existing?.Clone() ?? new ComputerGroup();
        group.Name = input.Resource.Name;

        if (changes("description"))
        {
            group.Description = input.Description;
        }

        if (changes("parent"))
        {
            group.ParentId = input.ComputerGroup.ParentId == 0 ? null : input.ComputerGroup.ParentId;
        }

        if (changes("build"))
        {
            group.Build = input.ComputerGroup.Build;
        }

        if (changes("default_tag_filter"))
        {
            group.DefaultTagFilter = Empty(input.ComputerGroup.DefaultTagFilter);
        }

        if (changes("default_output_filter"))
        {
            group.DefaultOutputFilter = Empty(input.ComputerGroup.DefaultOutputFilter);
        }

        if (changes("force_default_filter"))
        {
            group.ForceDefaultFilter = input.ComputerGroup.ForceDefaultFilter;
        }

        var parentId = group.ParentId ?? 0;
        // A group cannot be its own parent. The built-in group name cannot be used, ignoring case.
        if ((parentId != 0 && group.Id == parentId) || string.Equals(group.Name, ComputerGroup.BuiltInGroup, StringComparison.OrdinalIgnoreCase))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        return existing == null
            ? await Repository.InsertAsync(group)
            : await Repository.UpdateAsync(group);
    }

    async Task<PublishedFolder> SavePublishedFolderAsync(ManagementItem input, PublishedFolder existing, Func<string, bool> changes)
    {
        var path = Path.GetFullPath(Configuration.RepositoryPath);
        // The path is required on every save, including updates. The folder record is rebuilt from
        // the request and the current full repository root.
        if (string.IsNullOrWhiteSpace(input.Resource.Name) || !changes("path") || string.IsNullOrWhiteSpace(input.PublishedFolder.Path))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        var folder = new PublishedFolder
        {
            Id = existing?.Id ?? 0,
            Name = input.Resource.Name,
            Path = input.PublishedFolder.Path,
            RepositoryPath = path
        };

        return existing == null
            ? await Repository.InsertAsync(folder)
            : await Repository.UpdateAsync(folder);
    }

    async Task InvokeComputerAsync(ManagementActionRequest request, ManagementReference reference, ServerCallContext context)
    {
        await RequireAsync(reference.Kind, "update", context);
        await Writes.RunAsync(async () =>
        {
            var computer = (Computer)Find(reference);

            switch (request.Action)
            {
                case ManagementAction.AddComputerTag:
                    // The tag's name and value are both the trimmed input.
                    var value = request.Value?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        throw AdminGrpc.Invalid("RequiredFields");
                    }
                    await Repository.InsertAsync(new ComputerTag { Computer = computer, Name = value, Value = value });
                    break;
                case ManagementAction.DeleteComputerTag:
                    var id = AdminGrpc.ParseId(request.Value, "id");
                    var tag = computer.Tags?.FirstOrDefault(item => item.Id == id) ?? throw AdminGrpc.NotFound("Resource");
                    // Static tags cannot be deleted here.
                    if (tag.Static)
                    {
                        throw ReadOnly();
                    }
                    await Repository.DeleteAsync(tag);
                    break;
                case ManagementAction.ComputerMaintenance:
                    computer.Maintenance = request.Enabled;
                    await Repository.UpdateAsync(computer);
                    break;
                case ManagementAction.ComputerReadOnly:
                    // The read-only flag only applies to nodes.
                    if (computer.Type != ComputerType.Node)
                    {
                        throw AdminGrpc.Invalid("RequiredFields");
                    }
                    computer.ReadOnly = request.Enabled;
                    await Repository.UpdateAsync(computer);
                    break;
                default:
                    throw AdminGrpc.Invalid("RequiredFields");
            }

            return true;
        }, context.CancellationToken);
    }

    async Task InvokePublishedFolderAsync(ManagementActionRequest request, ManagementReference reference, ManagementActionResponse result, ServerCallContext context)
    {
        switch (request.Action)
        {
            case ManagementAction.ListPublishedFolder:
                await RequireAsync(ManagementModelKind.PublishedFolder, "get", context);
                // Listing runs from the repository root, outside Writes, so the request path is
                // relative to the root and not to the referenced folder.
                ListFolder(Configuration.RepositoryPath, request.Value, result);
                break;
            case ManagementAction.GetPublishedFolderFile:
                await RequireAsync(ManagementModelKind.PublishedFolder, "download", context);
                await Writes.RunAsync(() => ReadPublishedFolderFile(reference, request, result), context.CancellationToken);
                break;
            case ManagementAction.SavePublishedFolderFile:
                await RequireAsync(ManagementModelKind.PublishedFolder, "upload", context);
                await Writes.RunAsync(() => SavePublishedFolderFile(reference, request), context.CancellationToken);
                break;
            case ManagementAction.CreatePublishedFolderDirectory:
                await RequireAsync(ManagementModelKind.PublishedFolder, "upload", context);
                await Writes.RunAsync(() => CreatePublishedFolderDirectory(reference, request), context.CancellationToken);
                break;
            case ManagementAction.DeletePublishedFolderItem:
                await RequireAsync(ManagementModelKind.PublishedFolder, "delete", context);
                await Writes.RunAsync(() => DeletePublishedFolderItem(reference, request), context.CancellationToken);
                break;
            case ManagementAction.RenamePublishedFolderItem:
                await RequireAsync(ManagementModelKind.PublishedFolder, "upload", context);
                await Writes.RunAsync(() => RenamePublishedFolderItem(reference, request), context.CancellationToken);
                break;
            case ManagementAction.SyncPublishedFolders:
                await RequireAsync(ManagementModelKind.PublishedFolder, "execute", context);
                await Writes.RunAsync(() => SyncPublishedFolders(request, result), context.CancellationToken);
                break;
            default:
                throw AdminGrpc.Invalid("RequiredFields");
        }
    }

    public override async Task DownloadFolderFiles(DownloadFolderFilesRequest request, IServerStreamWriter<FileChunk> responseStream, ServerCallContext context)
    {
        await RequireAsync(ManagementModelKind.PublishedFolder, "download", context);
        var bytes = await Writes.RunAsync(async () =>
        {
            var folder = (PublishedFolder)Find(new ManagementReference
            {
                Kind = ManagementModelKind.PublishedFolder,
                Id = request.Id
            });
            // Names are matched ignoring case. At least one name is required, and blank names
            // reject the request.
            var names = request.Names.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0 || names.Any(name => string.IsNullOrWhiteSpace(name)))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            var root = Configuration.RepositoryPath;
            // The folder path and the request path are joined, then checked to stay inside the
            // repository root.
            var full = ResolveFolderPath(root, Path.Combine(folder.Path ?? "", request.Path ?? ""));
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                AddFolderFiles(archive, new DirectoryInfo(full), names);
            }
            // The archive is disposed before ToArray, which writes out the zip central directory.
            // leaveOpen keeps the stream readable afterwards.
            return stream.ToArray();
        }, context.CancellationToken);

        // The archive is sent in chunks of at most 1 MiB. For example, a 2.5 MiB zip goes out as 1
        // MiB, 1 MiB and 0.5 MiB. An empty archive still has zip headers, so at least one chunk is
        // sent.
        var offset = 0;
        while (offset < bytes.Length)
        {
            var count = Math.Min(1024 * 1024, bytes.Length - offset);
            await responseStream.WriteAsync(new FileChunk
            {
                Data = ByteString.CopyFrom(bytes, offset, count)
            });
            offset += count;
        }
    }

    static void ValidateFileName(string name)
    {
        // The name must be a single path segment: not blank, not "." or "..", and with no
        // separators, colon or invalid characters.
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(['/', '\\', ':']) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
    }

    static string ResolveFolderPath(string root, string relative)
    {
        // A blank relative path resolves to the root itself. Anything that escapes the root is
        // rejected.
        var candidate = string.IsNullOrWhiteSpace(relative) ? root : Path.Combine(root, relative);
        if (!FileSystemPathUtilities.TryResolveContainedFileSystemPath(root, candidate, out var path) || path == null)
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        return path;
    }

    static void ListFolder(string root, string relative, ManagementActionResponse result)
    {
        // Folders are listed first, then files, each sorted by name ignoring case. Keys are paths
        // relative to the root using forward slashes. A missing directory returns only the column
        // header.
        result.Columns.Add(new[] { "Name", "Type", "Size", "Modified" });
        var path = ResolveFolderPath(root, relative);
        var directory = new DirectoryInfo(path);
        if (!directory.Exists)
        {
            return;
        }
        var rootPath = ResolveFolderPath(root, null);
        foreach (var item in directory.EnumerateDirectories().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            result.Rows.Add(new ManagementDetailRow
            {
                Key = Path.GetRelativePath(rootPath, item.FullName).Replace(Path.DirectorySeparatorChar, '/'),
                Values = { item.Name, "folder", "", item.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture) }
            });
        }
        foreach (var item in directory.EnumerateFiles().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            result.Rows.Add(new ManagementDetailRow
            {
                Key = Path.GetRelativePath(rootPath, item.FullName).Replace(Path.DirectorySeparatorChar, '/'),
                Values = { item.Name, "file", item.Length.ToString(CultureInfo.InvariantCulture), item.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture) }
            });
        }
    }
    async Task<PowerShellMiddleware> SaveMiddlewareAsync(ManagementItem input, PowerShellMiddleware existing, Func<string, bool> changes)
    {
        var value = input.Middleware ?? throw AdminGrpc.Invalid("RequiredFields");
        // New middleware gets a timeout of 30 unless the request sets one. The type name is parsed
        // ignoring case.
        var middleware = existing?.Clone() ?? new PowerShellMiddleware { Timeout = 30 };
        if (changes("name")) middleware.Name = input.Resource.Name;
        if (changes("type"))
        {
            if (!Enum.TryParse(value.Type, true, out MiddlewareType type) || !Enum.IsDefined(type)) throw AdminGrpc.Invalid("RequiredFields");
            middleware.Type = type;
        }
        if (changes("order")) middleware.Order = value.Order;
        if (changes("timeout")) middleware.Timeout = value.Timeout;
        if (changes("script_block")) middleware.ScriptBlock = value.ScriptBlock;
        var error = MiddlewareValidation.GetError(middleware, Repository.Get<PowerShellMiddleware>());
        if (error != null) throw AdminGrpc.Invalid(error);
        ConfigurationResult result;
        try
        {
            result = await Configuration.WriteAndSyncAsync(middleware, await IdentityService.GetIdentityAsync());
        }
        catch (ArgumentException exception)
        {
            throw AdminGrpc.Invalid(exception.Message);
        }
        if (!result.Success) throw AdminGrpc.Invalid(string.IsNullOrWhiteSpace(result.Error) ? "RequiredFields" : result.Error);
        // After the write, the entry is re-read by name, ignoring case, to return the synced
        // record.
        return Repository.Get<PowerShellMiddleware>().FirstOrDefault(item => string.Equals(item.Name, middleware.Name, StringComparison.OrdinalIgnoreCase)) ?? throw AdminGrpc.NotFound("Resource");
    }

    async Task DeleteMiddlewareAsync(PowerShellMiddleware item)
    {
        await Configuration.RemoveAndSyncAsync(item, await IdentityService.GetIdentityAsync());
    }

    static string PermissionSourceLabel(PermissionSourceKind kind) => kind switch
    {
        PermissionSourceKind.Database => "Database",
        PermissionSourceKind.BuiltInRole => "Built-in",
        _ => "roles.ps1"
    };

    static string PermissionSourceLabel(PermissionSourceKind kind, CultureInfo culture) => kind switch
    {
        PermissionSourceKind.Database => Universal.Server.Translations.Resources.ResourceManager.GetString("Database", culture) ?? PermissionSourceLabel(kind),
        PermissionSourceKind.BuiltInRole => Universal.Server.Translations.Resources.ResourceManager.GetString("BuiltIn", culture) ?? PermissionSourceLabel(kind),
        _ => "roles.ps1"
    };

    /// <summary>
    /// This builds the row for one database permission, with no roles and the default labels.
    /// Single assumes Build returns exactly one row.
    /// </summary>
    static PermissionRow PermissionDatabaseRow(Permission value) => PermissionRows.Build([value], [], false, PermissionSourceLabel).Single();

    IEnumerable<Permission> PermissionModels() => Repository.GetTable<Permission>()
        .Include(item => item.Identity)
        .Where(item => !item.BuiltIn)
        .ToList();

    static bool IsScriptPermissionResource(string resource) => resource?.StartsWith(PermissionRolePrefix, StringComparison.Ordinal) == true;

    static bool IsFolderScopeAccess(string access) => access is "*" or "read" or "create" or "update" or "delete" or "execute";
}
