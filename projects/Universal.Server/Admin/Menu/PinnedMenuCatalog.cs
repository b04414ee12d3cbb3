using Microsoft.Extensions.Localization;
using UniversalAutomation;

namespace PowerShellUniversal;

/// <summary>
/// One page of the admin console as the menu, the settings navigation, the search and the
/// access checks see it. Resource and Access form the permission that opens the page
/// ("automation.scripts/read"). A page with a TabGroup is a tab of the page that owns that group
/// (OwnsTabGroup); Section is the menu group the page sits in by default.
/// </summary>
public sealed record PinnedMenuItemDefinition(string Key, string Label, string RouterLink, string Icon, string Resource, string Access = "read")
{
    public string LocKey { get; init; }
    public string Section { get; init; }
    public string TabGroup { get; init; }
    public string TabSection { get; init; }
    public string OwnsTabGroup { get; init; }
    public bool RequiresLicense { get; init; }
    public bool HideWhenAppFeaturesHidden { get; init; }
    public bool HideWhenAutomationFeaturesHidden { get; init; }
    public bool HideWhenApiFeaturesHidden { get; init; }
    public bool HideWhenAiFeaturesHidden { get; init; }

    /// <summary>
    /// False when the server's settings hide the feature area the page belongs to. The identity
    /// service and security settings are accepted for pages whose visibility depends on them;
    /// none of the catalog's pages does.
    /// </summary>
    public bool IsVisible(IIdentityService identityService, object securitySettings, Settings server)
    {
        server ??= new Settings();
        return (!HideWhenAppFeaturesHidden || !server.HideDashboard)
            && (!HideWhenAutomationFeaturesHidden || !server.HideAutomation)
            && (!HideWhenApiFeaturesHidden || !server.HideApi)
            && (!HideWhenAiFeaturesHidden || !server.DisabledFeatures.HasFlag(Features.Intelligence));
    }
}

/// <summary>
/// The fixed list of admin console pages. It does not depend on the licence: pages of licensed
/// features are listed with RequiresLicense, and the console shows them locked.
/// </summary>
public static class PinnedMenuCatalog
{
    private static PinnedMenuItemDefinition Automation(string key, string label, string route, string icon, string resource) =>
        new(key, label, "./admin/automation/" + route, icon, resource) { Section = "automation", HideWhenAutomationFeaturesHidden = true };

    private static PinnedMenuItemDefinition Page(string section, string key, string label, string route, string icon, string resource) =>
        new(key, label, "./admin/" + route, icon, resource) { Section = section };

    private static PinnedMenuItemDefinition Setting(string key, string label, string icon, string resource, string tabSection) =>
        new("settings-" + key, label, "./admin/settings/" + key, icon, resource) { TabGroup = "settings", TabSection = tabSection };

    private static PinnedMenuItemDefinition User(string key, string label, string icon) =>
        new("user-" + key, label, "./admin/user/" + key, icon, "user", "view") { TabGroup = "user-settings" };

    public static IReadOnlyList<PinnedMenuItemDefinition> All { get; } =
    [
        new("home", "Home", "./admin", "home", "home", "view"),
        Automation("scripts", "Scripts", "scripts", "code", "automation.scripts"),
        Automation("schedules", "Schedules", "schedules", "schedule", "automation.schedules"),
        Automation("jobs", "Jobs", "jobs", "history", "automation.jobs"),
        Automation("triggers", "Triggers", "triggers", "thunderbolt", "automation.triggers"),
        Automation("workflows", "Workflows", "workflows", "apartment", "automation.workflows"),
        Automation("tests", "Tests", "tests", "experiment", "automation.tests"),
        Automation("terminals", "Terminals", "terminals", "desktop", "automation.terminals"),
        Automation("notebooks", "Notebooks", "notebooks", "book", "automation.notebooks"),
        Page("apis", "endpoints", "Endpoints", "apis/endpoints", "api", "apis.endpoints") with { HideWhenApiFeaturesHidden = true },
        Page("apis", "api-docs", "Documentation", "apis/documentation", "file-text", "apis.docs") with { HideWhenApiFeaturesHidden = true, RequiresLicense = true },
        Page("apis", "rate-limits", "RateLimits", "apis/rate-limits", "dashboard", "apis.ratelimits") with { HideWhenApiFeaturesHidden = true },
        Page("apis", "event-hubs", "EventHubs", "apis/event-hubs", "swap", "apis.eventhubs") with { HideWhenApiFeaturesHidden = true },
        Page("apps", "apps", "Apps", "apps", "appstore", "apps") with { HideWhenAppFeaturesHidden = true },
        Page("apps", "portal-pages", "PortalPages", "portal/pages", "layout", "portal.pages") with { HideWhenAppFeaturesHidden = true, RequiresLicense = true },
        Page("apps", "portal-components", "PortalWidgets", "portal/components", "block", "portal.components") with { HideWhenAppFeaturesHidden = true, RequiresLicense = true },
        Page("platform", "variables", "Variables", "platform/variables", "database", "platform.variables"),
        Page("platform", "vaults", "Vaults", "platform/vaults", "lock", "platform.vaults") with { RequiresLicense = true },
        Page("platform", "modules", "Modules", "platform/modules", "build", "platform.modules"),
        Page("platform", "environments", "Environments", "platform/environments", "cloud-server", "platform.environments"),
        Page("platform", "computers", "Computers", "platform/computers", "cluster", "platform.computers") with { Access = "view" },
        Page("platform", "published-folders", "PublishedFolders", "platform/published-folders", "folder-open", "platform.publishedfolders") with { RequiresLicense = true },
        Page("platform", "middleware", "Middleware", "platform/middleware", "filter", "platform.middleware"),
        Page("platform", "tags", "Tags", "platform/tags", "tag", "platform.tags"),
        Page("platform", "notifications", "Notifications", "platform/notifications", "bell", "platform.notifications"),
        Page("platform", "logging", "Logging", "platform/logging", "file-search", "platform.logging"),
        Page("platform", "health", "HealthMonitoring", "platform/health", "heart", "platform.health"),
        Page("security", "identities", "Identities", "security/identities", "user", "security.identities"),
        Page("security", "roles", "Roles", "security/roles", "team", "security.roles"),
        Page("security", "permissions", "Permissions", "security/permissions", "safety", "security.permissions"),
        Page("security", "app-tokens", "AppTokens", "security/app-tokens", "idcard", "security.apptokens"),
        Page("security", "authentication", "Authentication", "security/authentication", "login", "security.authentication") with { RequiresLicense = true },
        Page("intelligence", "ai-agents", "Agents", "ai/agents", "robot", "intelligence.agents") with { HideWhenAiFeaturesHidden = true },
        Page("intelligence", "ai-tools", "Tools", "ai/tools", "tool", "intelligence.tools") with { HideWhenAiFeaturesHidden = true },
        Page("intelligence", "mcp-servers", "McpServers", "ai/mcp-servers", "cloud", "intelligence.mcpservers") with { HideWhenAiFeaturesHidden = true },
        new("settings", "Settings", "./admin/settings", "setting", "settings", "read") { OwnsTabGroup = "settings" },
        Setting("general", "General", "setting", "settings.general", "Server"),
        Setting("features", "Features", "appstore", "settings.general", "Server"),
        Setting("automation", "Automation", "code", "settings.general", "Server"),
        Setting("apis-apps", "APIsAndApps", "api", "settings.general", "Server"),
        Setting("defaults", "Defaults", "control", "settings.general", "Server"),
        Setting("data", "Data", "database", "settings.general", "Server"),
        Setting("security", "Security", "safety", "settings.general", "Server"),
        Setting("network", "Network", "global", "settings.general", "Server"),
        Setting("maintenance", "Maintenance", "tool", "settings.general", "Server"),
        Setting("branding", "Branding", "bg-colors", "settings.branding", "Appearance") with { RequiresLicense = true },
        Setting("translations", "Translations", "translation", "platform.translations", "Appearance"),
        Setting("git", "Git", "branches", "settings.git", "Repository") with { RequiresLicense = true },
        Setting("files", "Files", "folder", "settings.files", "Repository"),
        Setting("licenses", "Licenses", "safety-certificate", "settings.licenses", "Server"),
        new("user-settings", "UserSettings", "./admin/user", "user", "user", "view") { OwnsTabGroup = "user-settings" },
        User("preferences", "Preferences", "setting"),
        User("tokens", "AppTokens", "idcard"),
        User("jobs", "Jobs", "history"),
        User("editor", "Editor", "code"),
    ];

    private static readonly Dictionary<string, PinnedMenuItemDefinition> ByKey =
        All.ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);

    public static bool TryGetDefinition(string key, out PinnedMenuItemDefinition definition)
    {
        definition = null;
        return key is not null && ByKey.TryGetValue(key, out definition);
    }

    /// <summary>The tabs of a page that owns a tab group, in catalog order; none for other pages.</summary>
    public static IEnumerable<PinnedMenuItemDefinition> TabsFor(PinnedMenuItemDefinition definition) =>
        definition?.OwnsTabGroup is { } group ? All.Where(item => item.TabGroup == group) : [];

    /// <summary>
    /// The key of the first page whose route is the given one (case and a trailing slash ignored),
    /// so where two pages share a route, only the first is reached by it.
    /// </summary>
    public static bool TryResolveKey(string routerLink, out string key)
    {
        var route = routerLink?.TrimEnd('/');
        key = All.FirstOrDefault(item => string.Equals(item.RouterLink?.TrimEnd('/'), route, StringComparison.OrdinalIgnoreCase))?.Key;
        return key is not null;
    }

    /// <summary>The page that owns the tab group the given page belongs to.</summary>
    internal static PinnedMenuItemDefinition OwnerOf(PinnedMenuItemDefinition definition) =>
        definition?.TabGroup is { } group ? All.FirstOrDefault(item => item.OwnsTabGroup == group) : null;
}

/// <summary>Display labels of catalog pages.</summary>
public static class PageLabels
{
    /// <summary>
    /// The page's localized label; a tab's label is qualified by the page that owns it, e.g.
    /// "Settings - General".
    /// </summary>
    public static string Qualified(PinnedMenuItemDefinition definition, IStringLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(definition);
        string label = localizer[definition.LocKey ?? definition.Label];
        return PinnedMenuCatalog.OwnerOf(definition) is { } owner
            ? $"{localizer[owner.LocKey ?? owner.Label]} - {label}"
            : label;
    }
}

/// <summary>The icons a user may pick for a menu group.</summary>
public static class MenuIconPicker
{
    public static IReadOnlySet<string> IconNames { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "appstore", "api", "cluster", "code", "folder", "robot", "safety", "setting", "star", "thunderbolt",
        "tool", "team", "database", "desktop", "book", "bell", "heart", "layout", "lock", "user",
    };
}

/// <summary>
/// The menu layout of a user: the layout they saved, or the default one, with pages they have not
/// placed yet added to their default group.
/// </summary>
public static class MenuLayouts
{
    private static readonly (string Key, string LocKey, string Icon)[] Sections =
    [
        ("automation", "Automation", "thunderbolt"),
        ("apis", "APIs", "api"),
        ("apps", "Apps", "appstore"),
        ("platform", "Platform", "cluster"),
        ("security", "Security", "safety"),
        ("intelligence", "AI", "robot"),
    ];

    public static MenuLayout Default() => new()
    {
        Top = ["home"],
        Hidden = [],
        Groups = Sections.Select(section => new MenuGroup
        {
            Key = section.Key,
            Items = PinnedMenuCatalog.All.Where(item => item.Section == section.Key).Select(item => item.Key).ToList(),
        }).ToList(),
    };

    public static MenuLayout Resolve(IdentitySettings settings)
    {
        var saved = settings?.MenuLayout;
        if (saved is null)
        {
            return Default();
        }

        // Unknown and repeated keys are dropped; menu items are pages outside any tab group.
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> Keep(IEnumerable<string> keys) => (keys ?? []).Where(key =>
            PinnedMenuCatalog.TryGetDefinition(key, out var item) && item.TabGroup is null && item.OwnsTabGroup is null && placed.Add(key)).ToList();

        var layout = new MenuLayout
        {
            Top = Keep(saved.Top),
            Groups = (saved.Groups ?? []).Where(group => !string.IsNullOrWhiteSpace(group?.Key)).Select(group => new MenuGroup
            {
                Key = group.Key,
                Label = group.Label,
                Icon = group.Icon,
                Items = Keep(group.Items),
            }).ToList(),
            Hidden = Keep(saved.Hidden),
        };

        foreach (var group in Default().Groups)
        {
            var missing = group.Items.Where(key => !placed.Contains(key)).ToList();
            if (missing.Count == 0)
            {
                continue;
            }

            var target = layout.Groups.FirstOrDefault(item => string.Equals(item.Key, group.Key, StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                target = new MenuGroup { Key = group.Key, Items = [] };
                layout.Groups.Add(target);
            }

            target.Items.AddRange(missing);
        }

        if (!placed.Contains("home") && !layout.Top.Contains("home"))
        {
            layout.Top.Insert(0, "home");
        }

        return layout;
    }

    /// <summary>The resource key of a default group's name; null for groups the user made.</summary>
    public static string SectionLocKey(string key) =>
        Sections.FirstOrDefault(section => string.Equals(section.Key, key, StringComparison.OrdinalIgnoreCase)).LocKey;

    public static string IconFor(MenuGroup group) =>
        !string.IsNullOrWhiteSpace(group?.Icon)
            ? group.Icon
            : Sections.FirstOrDefault(section => string.Equals(section.Key, group?.Key, StringComparison.OrdinalIgnoreCase)).Icon ?? "folder";
}
