/*
 * Helper members for the admin console gRPC service: a check for whether a script exists, fixed
 * lists of resource and action names, a numbered table of configuration reload operations, a rule
 * for whether a pinned menu item shows given the server settings, and a record pairing a
 * notification level with a count.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.AspNetCore.SignalR;
using PowerShellUniversal;
using PowerShellUniversal.Dtos;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Services;
using UniversalAutomation;
using IUniversalConfigurationService = UniversalAutomation.IUniversalConfigurationService;
using PowerShellUniversal.Models.Testing;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using Endpoint = PowerShellUniversal.Endpoint;
using EventHub = PowerShellUniversal.EventHub;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Module = PowerShellUniversal.Module;
using PortalComponent = PowerShellUniversal.PortalComponent;
using PortalPage = PowerShellUniversal.PortalPage;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Role = PowerShellUniversal.Role;
using Schedule = PowerShellUniversal.Schedule;
using Script = PowerShellUniversal.Script;
using Terminal = PowerShellUniversal.Terminal;
using Trigger = PowerShellUniversal.Trigger;
using Variable = PowerShellUniversal.Variable;
using Vault = PowerShellUniversal.Vault;
using Workflow = PowerShellUniversal.Models.Workflows.Workflow;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    /// <summary>
    /// Appends ".ps1" and compares exactly, so "Backup" matches a stored "Backup.ps1", while a
    /// candidate that already ends in ".ps1" is looked up as "Backup.ps1.ps1"; each call queries
    /// the script table.
    /// </summary>
    bool ScriptExists(string candidate) =>
        _database.GetTable<Script>().Any(script => script.Name == $"{candidate}.ps1");

    /// <summary>
    /// Dotted resource names; the arrays below keep their written order and nothing here
    /// deduplicates them.
    /// </summary>
    static readonly string[] KnownResources = ["automation.scripts", "automation.schedules", "automation.jobs", "apis.endpoints", "apps", "security.authentication"];
    static readonly string[] KnownActions = ["read", "create", "update", "delete", "execute"];
    /// <summary>
    /// Selection numbers run 1 to 27 in sequence, so each entry's number equals its array index
    /// plus one. Each Run receives the configuration service and a cancellation token. The
    /// "Initialize" entry ignores the token, calls RunInitializationScript synchronously and wraps
    /// its single result in an already completed task.
    /// </summary>
    static readonly (int Selection, string Name, Func<IUniversalConfigurationService, CancellationToken, Task<IEnumerable<ConfigurationResult>>> Run)[] ReloadOptions =
    [
        (1, "All", ReloadAllAsync),
        (2, "Apps", ReloadTypeAsync<Dashboard>),
        (3, nameof(Branding), ReloadTypeAsync<Branding>),
        (4, "ComputerGroups", ReloadTypeAsync<ComputerGroup>),
        (5, "Endpoints", ReloadTypeAsync<Endpoint>),
        (6, nameof(EndpointDocumentation), ReloadTypeAsync<EndpointDocumentation>),
        (7, "Event Hubs", ReloadTypeAsync<EventHub>),
        (8, "Environments", ReloadTypeAsync<ExecutionEnvironment>),
        (9, "Initialize", (service, _) => Task.FromResult<IEnumerable<ConfigurationResult>>(new[] { service.RunInitializationScript() })),
        (10, "Licenses", ReloadTypeAsync<License>),
        (11, "LoggingTargets", ReloadTypeAsync<LoggingTarget>),
        (12, "Modules", ReloadTypeAsync<Module>),
        (13, "PortalPages", ReloadTypeAsync<PortalPage>),
        (14, "PortalWidgets", ReloadTypeAsync<PortalComponent>),
        (15, "PublishedFolders", ReloadTypeAsync<PublishedFolder>),
        (16, "Schedules", ReloadTypeAsync<Schedule>),
        (17, "Scripts", ReloadTypeAsync<Script>),
        (18, nameof(Settings), ReloadTypeAsync<Settings>),
        (19, "Tags", ReloadTypeAsync<Tag>),
        (20, "Terminals", ReloadTypeAsync<Terminal>),
        (21, "Tests", ReloadTypeAsync<TestFile>),
        (22, "Translations", ReloadTypeAsync<Translation>),
        (23, "Triggers", ReloadTypeAsync<Trigger>),
        (24, "Roles", ReloadTypeAsync<Role>),
        (25, "Variables", ReloadTypeAsync<Variable>),
        (26, "Vaults", ReloadTypeAsync<Vault>),
        (27, "Workflows", ReloadTypeAsync<Workflow>)
    ];

    /// <summary>
    /// Each rule hides the item only when both the item's flag and the matching server setting are
    /// set; an item with no Hide flags is always visible.
    /// </summary>
    static bool IsMenuVisible(PinnedMenuItemDefinition page, Settings server)
    {
        // The first matching rule returns false, so later rules are not checked.
        if (page.HideWhenAppFeaturesHidden && server.HideDashboard) return false;
        if (page.HideWhenAutomationFeaturesHidden && server.HideAutomation) return false;
        if (page.HideWhenApiFeaturesHidden && server.HideApi) return false;
        // Unlike the boolean settings above, the AI rule tests the Intelligence bit of the
        // DisabledFeatures flags enum.
        return !(page.HideWhenAiFeaturesHidden && server.DisabledFeatures.HasFlag(Features.Intelligence));
    }

    /// <summary>
    /// Pairs a notification level with the number of notifications at that level.
    /// </summary>
    sealed record NotificationCount(NotificationLevel Level, int Count);
}
