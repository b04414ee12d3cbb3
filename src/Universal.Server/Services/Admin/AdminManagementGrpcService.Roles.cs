/*
 * Builds role, tag and trigger records from a management request and saves them. Each save method
 * copies the existing record, or starts from defaults when none is given. It then overwrites only
 * the fields that the `changes` predicate reports, checks the result, and either creates or
 * updates through the matching store depending on whether `existing` is null. Bad input is
 * rejected with exceptions from `AdminGrpc.Invalid`. `AdminManagementWriteGate` runs a mutation
 * through `ManagementModelMutation`, and trigger mutations go through its configuration-aware
 * variant.
 */
using System.Management.Automation.Language;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Role = PowerShellUniversal.Role;
using Trigger = PowerShellUniversal.Trigger;
using Permission = PowerShellUniversal.Permission;
using Schedule = PowerShellUniversal.Schedule;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    /// <summary>
    /// Builds the role to save from `existing` plus the changed fields, so a partial edit leaves
    /// every unchanged field as it was stored.
    /// </summary>
    private async Task<Role> SaveRoleAsync(ManagementItem input, Role existing, Func<string, bool> changes)
    {
        // The role settings block is required even when only the name or description changes.
        var settings = input.Role ?? throw AdminGrpc.Invalid("RequiredFields");

        // The lists are copied with `ToList`, so edits to `role` never touch the lists on
        // `existing`. A new role gets an empty `Permissions` list, while `ChildRoles` stays null.
        var role = new Role
        {
            Id = existing?.Id ?? 0L,
            Name = existing?.Name,
            Description = existing?.Description,
            ClaimType = existing?.ClaimType,
            ClaimValue = existing?.ClaimValue,
            DefaultRoute = existing?.DefaultRoute,
            Priority = existing?.Priority ?? 0,
            Permissions = existing?.Permissions?.ToList() ?? new List<string>(),
            ChildRoles = existing?.ChildRoles?.ToList(),
            Policy = existing?.Policy,
            Disabled = existing?.Disabled ?? false,
            BuiltIn = existing?.BuiltIn ?? false,
            ReadOnly = existing?.ReadOnly ?? false,
            Module = existing?.Module,
            SourceModule = existing?.SourceModule,
            SourceModuleBase = existing?.SourceModuleBase,
            Command = existing?.Command
        };

        // The keys passed to `changes` are snake_case field names. Name and description come from
        // the item itself rather than from `settings`.
        if (changes("name"))
        {
            role.Name = input.Resource.Name;
        }
        if (changes("description"))
        {
            role.Description = input.Description;
        }
        if (changes("claim_type"))
        {
            role.ClaimType = settings.ClaimType;
        }
        if (changes("claim_value"))
        {
            role.ClaimValue = settings.ClaimValue;
        }
        if (changes("default_route"))
        {
            role.DefaultRoute = settings.DefaultRoute;
        }
        if (changes("priority"))
        {
            role.Priority = settings.Priority;
        }
        if (changes("permissions"))
        {
            role.Permissions = settings.Permissions.ToList();
        }
        if (changes("child_roles"))
        {
            role.ChildRoles = settings.ChildRoles.ToList();
        }
        if (changes("policy"))
        {
            // The policy is parsed as PowerShell only to check its syntax, and the returned AST
            // and tokens are thrown away. Any parse error rejects the whole save before the policy
            // is assigned.
            Parser.ParseInput(settings.Policy, out _, out var errors);
            if (errors.Length != 0)
            {
                throw AdminGrpc.Invalid("EditorParseFailed");
            }
            role.Policy = settings.Policy;
        }

        // A built-in role cannot be renamed. Because the check runs after the changes are applied,
        // resubmitting the same name still passes. `existing` is non-null here because of the
        // short-circuit.
        if ((existing?.BuiltIn ?? false) && role.Name != existing.Name)
        {
            throw ReadOnly();
        }

        // Every permission is validated, including ones carried over unchanged. An
        // `ArgumentException` from the identifier check is reported as `RequiredFields`.
        foreach (var permission in role.Permissions ?? new List<string>())
        {
            try
            {
                Permission.ValidateIdentifier(permission);
            }
            catch (ArgumentException)
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }
        }

        // A null `existing` means a new record, which carries Id 0 into `CreateAsync`.
        return existing is null
            ? await roles.CreateAsync(role)
            : await roles.UpdateAsync(role);
    }

    /// <summary>
    /// Saves a tag using the same copy, overwrite and validate pattern as roles.
    /// </summary>
    private async Task<Tag> SaveTagAsync(ManagementItem input, Tag existing, Func<string, bool> changes)
    {
        var settings = input.Tag ?? throw AdminGrpc.Invalid("RequiredFields");

        var tag = new Tag
        {
            Id = existing?.Id ?? 0L,
            Name = existing?.Name,
            Description = existing?.Description,
            Color = existing?.Color,
            FontColor = existing?.FontColor,
            Icon = existing?.Icon,
            DisplayInPortal = existing?.DisplayInPortal ?? false,
            Role = existing?.Role?.ToList(),
            Editable = existing?.Editable ?? false,
            ReadOnly = existing?.ReadOnly ?? false,
            Module = existing?.Module,
            SourceModule = existing?.SourceModule,
            SourceModuleBase = existing?.SourceModuleBase,
            Command = existing?.Command
        };

        if (changes("name"))
        {
            tag.Name = input.Resource.Name;
        }
        if (changes("description"))
        {
            tag.Description = input.Description;
        }
        if (changes("color"))
        {
            tag.Color = settings.Color;
        }
        if (changes("font_color"))
        {
            tag.FontColor = settings.FontColor;
        }
        if (changes("icon"))
        {
            tag.Icon = Empty(settings.Icon);
        }
        if (changes("display_in_portal"))
        {
            tag.DisplayInPortal = settings.DisplayInPortal;
        }
        if (changes("roles"))
        {
            tag.Role = settings.Roles.ToList();
        }

        // The icon is checked only when it is not blank, by looking up its path. An
        // `InvalidOperationException` from that lookup is reported as `RequiredFields`.
        if (!string.IsNullOrWhiteSpace(tag.Icon))
        {
            try
            {
                AdminMenuIcons.GetPath(tag.Icon);
            }
            catch (InvalidOperationException)
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }
        }

        return existing is null
            ? await tags.CreateAsync(tag)
            : await tags.UpdateAsync(tag);
    }

    /// <summary>
    /// Saves a trigger. Parameters are merged against the trigger's script, and stored secure
    /// values are kept when the script stays the same.
    /// </summary>
    private async Task<Trigger> SaveTriggerAsync(SaveManagementRequest request, ManagementItem input, Trigger existing, Func<string, bool> changes, ServerCallContext context)
    {
        var settings = input.Trigger ?? throw AdminGrpc.Invalid("RequiredFields");

        var trigger = new Trigger
        {
            Id = existing?.Id ?? 0L,
            Name = existing?.Name,
            TriggerScript = existing?.TriggerScript,
            EventType = existing?.EventType ?? default,
            Environment = existing?.Environment,
            Computer = existing?.Computer,
            Dashboard = existing?.Dashboard,
            Scripts = existing?.GetScriptPaths().ToList(),
            Delay = existing?.Delay ?? 0,
            Parameters = existing?.Parameters?.ToList() ?? new List<ScheduleParameter>(),
            ArchiveJobAfterCompletion = existing?.ArchiveJobAfterCompletion ?? false,
            Condition = existing?.Condition,
            Module = existing?.Module,
            ReadOnly = existing?.ReadOnly ?? false,
            SourceModule = existing?.SourceModule,
            SourceModuleBase = existing?.SourceModuleBase,
            Command = existing?.Command
        };

        if (changes("name"))
        {
            trigger.Name = input.Resource.Name;
        }
        if (changes("script"))
        {
            trigger.TriggerScript = settings.Script;
        }
        if (changes("event_type"))
        {
            // `Enum.TryParse` also accepts numeric strings, so a value such as "999" parses into
            // an undefined value. `IsDefined` rejects that case.
            if (!Enum.TryParse<EventType>(settings.EventType, out var eventType) || !Enum.IsDefined(eventType))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }
            trigger.EventType = eventType;
        }
        if (changes("environment"))
        {
            trigger.Environment = Empty(settings.Environment);
        }
        if (changes("computer"))
        {
            trigger.Computer = Empty(settings.Computer);
        }
        if (changes("dashboard"))
        {
            trigger.Dashboard = Empty(settings.Dashboard);
        }
        if (changes("scripts"))
        {
            trigger.Scripts = settings.Scripts.ToList();
        }
        if (changes("delay"))
        {
            trigger.Delay = settings.Delay;
        }
        if (changes("archive_job_after_completion"))
        {
            trigger.ArchiveJobAfterCompletion = settings.ArchiveJobAfterCompletion;
        }

        // The trigger script is looked up for the final script name whether or not parameters
        // changed. An empty string is passed when no script is set.
        var script = await FindScriptAsync(trigger.TriggerScript ?? "", context);

        // The delay check runs after the changes are applied, so it also covers a negative value
        // carried over from `existing`.
        if (trigger.Delay < 0)
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        if (changes("parameters"))
        {
            // Earlier parameter values are offered to the merge only when the trigger keeps the
            // same script. Switching scripts passes null, so no old values apply. They are wrapped
            // in a `Schedule` because the merge takes one.
            var previous = existing != null && existing.TriggerScript == trigger.TriggerScript
                ? new Schedule { Id = existing.Id, Parameters = existing.Parameters?.ToList() }
                : null;

            // Collects incoming parameter names that are flagged `HasStoredValue` and match,
            // ignoring case, a stored non-variable SecureString parameter. For example, a stored
            // "Password" SecureString and an incoming "password" with `HasStoredValue` set are
            // matched. Neither that parameter's incoming value nor its name in the changed list
            // reaches the merge.
            var preserved = settings.Parameters
                .Where(parameter => parameter.HasStoredValue &&
                    (previous?.Parameters?.Any(stored =>
                        !stored.Variable &&
                        stored.Type == "System.Security.SecureString" &&
                        string.Equals(stored.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)) ?? false))
                .Select(parameter => parameter.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A variable parameter moves its text into `Variable` and leaves `Value` empty. A
            // plain parameter does the reverse, and `IsVariable` records which case applies.
            trigger.Parameters = await scriptRuns.MergeScheduleParametersAsync(
                script,
                previous,
                settings.Parameters
                    .Where(parameter => !preserved.Contains(parameter.Name))
                    .Select(parameter => new JobRunParameterValue
                    {
                        Name = parameter.Name,
                        Value = parameter.Variable ? "" : parameter.Value,
                        Variable = parameter.Variable ? parameter.Value : "",
                        IsVariable = parameter.Variable
                    }),
                request.ChangedParameterNames.Where(name => !preserved.Contains(name)),
                settings.ParameterSet,
                context.CancellationToken,
                true);
        }

        // The merged parameters are stored along with the rest of the trigger, through create or
        // update.
        return existing is null
            ? await triggers.CreateAsync(trigger)
            : await triggers.UpdateAsync(trigger);
    }
}

/// <summary>
/// Chooses how a management write is run, based on the kind of item.
/// </summary>
internal sealed class AdminManagementWriteGate
{
    internal Task<T> RunAsync<T>(Func<Task<T>> mutation, CancellationToken cancellationToken) =>
        ManagementModelMutation.RunAsync(mutation, cancellationToken);

    /// <summary>
    /// Trigger writes run through `RunWithConfigurationAsync`. Every other kind falls back to the
    /// plain overload above.
    /// </summary>
    internal Task<T> RunAsync<T>(ManagementKind kind, Func<Task<T>> mutation, CancellationToken cancellationToken) => kind switch
    {
        ManagementKind.Triggers => ManagementModelMutation.RunWithConfigurationAsync(mutation, cancellationToken),
        _ => RunAsync(mutation, cancellationToken)
    };
}
