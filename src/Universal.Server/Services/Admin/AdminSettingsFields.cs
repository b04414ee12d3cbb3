/*
 * Declares which properties of the Settings and Branding models the admin settings screens expose,
 * how each is labelled and edited, and how its value converts to and from a SettingValue.
 * ForSection returns the fields for one named section, and BrandingFields returns the fields for
 * branding. Each entry comes from a private factory such as Text, Flag, Number, Strings, Choice,
 * Preference, BrandText or BrandChoice. The factory builds a SettingDefinition through Definition
 * and pairs it with a read lambda that turns the model into a SettingValue and a write lambda that
 * applies a SettingValue back to the model. Enum-backed fields also get their allowed names
 * through AddChoices.
 */
using System.Management.Automation;
using Daldevel.PowerShellUniversal.Admin.V1;
using PowerShellUniversal;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Holds no state, and every member is static. Each call to ForSection and each access to
/// BrandingFields evaluates the collection expressions again, so every result is a new list with
/// new definitions and new field objects.
/// </summary>
internal static class AdminSettingsFields
{
    /// <summary>
    /// Matches the section key exactly and case-sensitively, and returns its fields in the order
    /// written. Any other key, including null, reaches the discard arm and throws whatever
    /// AdminGrpc.Invalid("RequiredFields") returns. After the setter, the positional arguments to
    /// Flag and Text are label and then help. For example, DarkTheme's "DefaultDarkTheme" gives
    /// display key "DefaultDarkTheme" and description key "DefaultDarkThemeDescription", while a
    /// help of "" (as on HideApi) leaves the description key empty. DisableAiFeatures is not a
    /// Settings property. It reports whether the Intelligence bit is set in DisabledFeatures, and
    /// writing true ORs that bit in while false masks it out, leaving all other bits as they were.
    /// </summary>
    internal static IReadOnlyList<AdminSettingsField<Settings>> ForSection(string section) => section switch
    {
        "general" =>
        [
            Flag(nameof(Settings.UseLogoSize), "Appearance", s => s.UseLogoSize, (s, v) => s.UseLogoSize = v),
            Flag(nameof(Settings.DarkTheme), "Appearance", s => s.DarkTheme, (s, v) => s.DarkTheme = v, "DefaultDarkTheme"),
            Choice(nameof(Settings.NotificationLevel), "Console", s => s.NotificationLevel, (s, v) => s.NotificationLevel = v, Enum.GetNames<NotificationLevel>(), "radio"),
            Text(nameof(Settings.FallbackLanguageId), "Console", s => s.FallbackLanguageId, (s, v) => s.FallbackLanguageId = v, "FallbackLanguageID", editor: "text"),
            Flag(nameof(Settings.DisableFirstRun), "Console", s => s.DisableFirstRun, (s, v) => s.DisableFirstRun = v, help: "DisableFirstRunHelp"),
            Flag(nameof(Settings.DisableAutoReload), "ConfigurationFiles", s => s.DisableAutoReload, (s, v) => s.DisableAutoReload = v, "DisableCodeFirst"),
            Flag(nameof(Settings.DisableFormatOnSave), "ConfigurationFiles", s => s.DisableFormatOnSave, (s, v) => s.DisableFormatOnSave = v),
            Flag(nameof(Settings.Splatting), "ConfigurationFiles", s => s.Splatting, (s, v) => s.Splatting = v, "ConfigurationFileSplatting", "ConfigurationFileSplatting"),
            Text(nameof(Settings.FileEncoding), "ConfigurationFiles", s => s.FileEncoding, (s, v) => s.FileEncoding = v, editor: "text"),
        ],

        "features" =>
        [
            Flag(nameof(Settings.HideApi), "AdminConsole", s => s.HideApi, (s, v) => s.HideApi = v, "HideAPIFeatures", ""),
            Flag(nameof(Settings.HideAutomation), "AdminConsole", s => s.HideAutomation, (s, v) => s.HideAutomation = v, "HideAutomationFeatures", ""),
            Flag(nameof(Settings.HideDashboard), "AdminConsole", s => s.HideDashboard, (s, v) => s.HideDashboard = v, "HideUserInterfaceFeatures", ""),
            Flag("DisableAiFeatures", "AdminConsole", s => s.DisabledFeatures.HasFlag(Features.Intelligence), (s, v) => s.DisabledFeatures = v ? s.DisabledFeatures | Features.Intelligence : s.DisabledFeatures & ~Features.Intelligence, "DisableAIFeatures", null),
            Flag(nameof(Settings.HideHomePage), "AdminConsole", s => s.HideHomePage, (s, v) => s.HideHomePage = v, help: ""),
            Flag(nameof(Settings.DisableDaldevelAccountLogin), "AdminConsole", s => s.DisableDaldevelAccountLogin, (s, v) => s.DisableDaldevelAccountLogin = v),
            Flag(nameof(Settings.PortalDisabled), "Portal", s => s.PortalDisabled, (s, v) => s.PortalDisabled = v, "Disabled", ""),
            Strings(nameof(Settings.PortalRole), "Portal", s => s.PortalRole, (s, v) => s.PortalRole = v, "Roles", "PortalRolesHelp", "multiple", ""),
        ],

        "automation" =>
        [
            Text(nameof(Settings.ScriptBaseFolder), "Jobs", s => s.ScriptBaseFolder, (s, v) => s.ScriptBaseFolder = v, editor: "text"),
            Text(nameof(Settings.DefaultRunOn), "Jobs", s => s.DefaultRunOn, (s, v) => s.DefaultRunOn = v, editor: "select"),
            Number(nameof(Settings.ConcurrentJobLimit), "Jobs", s => s.ConcurrentJobLimit, (s, v) => s.ConcurrentJobLimit = v),
            Number(nameof(Settings.McpToolRateLimitPerMinute), "Jobs", s => s.McpToolRateLimitPerMinute, (s, v) => s.McpToolRateLimitPerMinute = v, minimum: 0),
            Number(nameof(Settings.McpToolConcurrentJobLimit), "Jobs", s => s.McpToolConcurrentJobLimit, (s, v) => s.McpToolConcurrentJobLimit = v, minimum: 0),
            Number(nameof(Settings.MaxJobMemory), "Jobs", s => s.MaxJobMemory, (s, v) => s.MaxJobMemory = v, suffix: "MB"),
            Number(nameof(Settings.JobHandshakeTimeout), "Jobs", s => s.JobHandshakeTimeout, (s, v) => s.JobHandshakeTimeout = v, suffix: "Seconds"),
            Flag(nameof(Settings.HideEnvironment), "RunDialog", s => s.HideEnvironment, (s, v) => s.HideEnvironment = v),
            Flag(nameof(Settings.HideRunAs), "RunDialog", s => s.HideRunAs, (s, v) => s.HideRunAs = v),
            Flag(nameof(Settings.HideRunLater), "RunDialog", s => s.HideRunLater, (s, v) => s.HideRunLater = v),
            Flag(nameof(Settings.HideRunOn), "RunDialog", s => s.HideRunOn, (s, v) => s.HideRunOn = v),
            Choice(nameof(Settings.LargeJobOutputBehavior), "Output", s => s.LargeJobOutputBehavior, (s, v) => s.LargeJobOutputBehavior = v, Enum.GetNames<LargeJobOutputBehavior>(), "select"),
            Number(nameof(Settings.MaxJobOutputSizeKB), "Output", s => s.MaxJobOutputSizeKB, (s, v) => s.MaxJobOutputSizeKB = v, suffix: "KB"),
            Flag(nameof(Settings.PreformattedJobOutput), "Output", s => s.PreformattedJobOutput, (s, v) => s.PreformattedJobOutput = v),
            Flag(nameof(Settings.JobRunId), "Output", s => s.JobRunId, (s, v) => s.JobRunId = v),
            Flag(nameof(Settings.RedactSensitiveJobOutput), "Output", s => s.RedactSensitiveJobOutput, (s, v) => s.RedactSensitiveJobOutput = v),
            Strings(nameof(Settings.SensitiveJobOutputKeys), "Output", s => s.SensitiveJobOutputKeys, (s, v) => s.SensitiveJobOutputKeys = v, "AdditionalSensitiveOutputKeys", "AdditionalSensitiveOutputKeysDescription", "tags", nameof(Settings.RedactSensitiveJobOutput)),
            Preference(nameof(Settings.DebugPreference), s => s.DebugPreference, (s, v) => s.DebugPreference = v, ActionPreference.SilentlyContinue),
            Preference(nameof(Settings.VerbosePreference), s => s.VerbosePreference, (s, v) => s.VerbosePreference = v, ActionPreference.SilentlyContinue),
            Preference(nameof(Settings.InformationPreference), s => s.InformationPreference, (s, v) => s.InformationPreference = v, ActionPreference.Continue),
            Preference(nameof(Settings.WarningPreference), s => s.WarningPreference, (s, v) => s.WarningPreference = v, ActionPreference.Continue),
            Preference(nameof(Settings.ErrorPreference), s => s.ErrorPreference, (s, v) => s.ErrorPreference = v, ActionPreference.Continue),
            Preference(nameof(Settings.ProgressPreference), s => s.ProgressPreference, (s, v) => s.ProgressPreference = v, ActionPreference.Continue),
            Text(nameof(Settings.ModuleDiscoveryFrequency), "Modules", s => s.ModuleDiscoveryFrequency, (s, v) => s.ModuleDiscoveryFrequency = v, editor: "select"),
            Flag(nameof(Settings.CheckForModuleUpdates), "Modules", s => s.CheckForModuleUpdates, (s, v) => s.CheckForModuleUpdates = v),
            Flag(nameof(Settings.DisableRequiredModuleInstallation), "Modules", s => s.DisableRequiredModuleInstallation, (s, v) => s.DisableRequiredModuleInstallation = v),
        ],

        "apis-apps" =>
        [
            Text(nameof(Settings.ApiBaseFolder), "APIs", s => s.ApiBaseFolder, (s, v) => s.ApiBaseFolder = v, editor: "text"),
            Text(nameof(Settings.DefaultDashboardTheme), "Apps", s => s.DefaultDashboardTheme, (s, v) => s.DefaultDashboardTheme = v, "DefaultAppsTheme", editor: "text"),
        ],

        "defaults" =>
        [
            Text(nameof(Settings.DefaultEnvironment), "Environments", s => s.DefaultEnvironment, (s, v) => s.DefaultEnvironment = v, editor: "select"),
            Text(nameof(Settings.ApiEnvironment), "Environments", s => s.ApiEnvironment, (s, v) => s.ApiEnvironment = v, "APIEnvironment", editor: "select"),
            Text(nameof(Settings.SecurityEnvironment), "Environments", s => s.SecurityEnvironment, (s, v) => s.SecurityEnvironment = v, editor: "select"),
            Flag(nameof(Settings.DontLoadProfile), "Environments", s => s.DontLoadProfile, (s, v) => s.DontLoadProfile = v, "DontLoadRunAsProfiles"),
        ],

        "data" =>
        [
            Number("GroomDays", "Retention", s => s.GroomDays, (s, v) => s.GroomDays = v, "DataRetention", "Days"),
            Number("LogGroomDays", "Retention", s => s.LogGroomDays, (s, v) => s.LogGroomDays = v, "DatabaseLogRetention", "Days"),
            Number("AbandonedJobGroomDays", "Retention", s => s.AbandonedJobGroomDays, (s, v) => s.AbandonedJobGroomDays = v, "AbandonedJobRetention", "Days"),
            Number("GroomInterval", "Retention", s => s.GroomInterval, (s, v) => s.GroomInterval = v, "DataGroomInterval", "Minutes"),
            Flag("DisableDatabaseVault", "Database", s => s.DisableDatabaseVault, (s, v) => s.DisableDatabaseVault = v),
        ],

        "security" =>
        [
            Number("PasswordExpirationDays", "Password", s => s.PasswordExpirationDays, (s, v) => s.PasswordExpirationDays = v),
            Number("PasswordLength", "Password", s => s.PasswordLength, (s, v) => s.PasswordLength = v),
            Number("DefaultTokenLifetime", "Tokens", s => s.DefaultTokenLifetime, (s, v) => s.DefaultTokenLifetime = v, suffix: "Days"),
            Number("MaximumTokenLifetime", "Tokens", s => s.MaximumTokenLifetime, (s, v) => s.MaximumTokenLifetime = v, suffix: "Days"),
            Flag("EnhancedAppTokenSecurity", "Tokens", s => s.EnhancedAppTokenSecurity, (s, v) => s.EnhancedAppTokenSecurity = v),
            Number("AppTokenCacheDurationSeconds", "Tokens", s => s.AppTokenCacheDurationSeconds, (s, v) => s.AppTokenCacheDurationSeconds = v, minimum: 0),
            Flag("LimitIdentities", "Identities", s => s.LimitIdentities, (s, v) => s.LimitIdentities = v),
            Text(nameof(Settings.ContentSecurityPolicy), "Web", s => s.ContentSecurityPolicy, (s, v) => s.ContentSecurityPolicy = v, editor: "text"),
        ],

        "network" =>
        [
            Text(nameof(Settings.ProxyUri), "Proxy", s => s.ProxyUri, (s, v) => s.ProxyUri = v, "ProxyURL", editor: "text"),
            Text(nameof(Settings.ProxyCredential), "Proxy", s => s.ProxyCredential, (s, v) => s.ProxyCredential = v, editor: "select"),
            Flag(nameof(Settings.DisableUpdateCheck), "UpdatesAndTelemetry", s => s.DisableUpdateCheck, (s, v) => s.DisableUpdateCheck = v),
            Flag(nameof(Settings.Telemetry), "UpdatesAndTelemetry", s => s.Telemetry, (s, v) => s.Telemetry = v),
        ],

        "maintenance" =>
        [
            Flag("MaintenanceBannerAdminConsoleEnabled", "Visibility", s => s.MaintenanceBannerAdminConsoleEnabled, (s, v) => s.MaintenanceBannerAdminConsoleEnabled = v, "AdminConsoleEnabled", ""),
            Flag("MaintenanceBannerPortalEnabled", "Visibility", s => s.MaintenanceBannerPortalEnabled, (s, v) => s.MaintenanceBannerPortalEnabled = v, "PortalEnabled", ""),
            Text(nameof(Settings.MaintenanceBannerTitle), "Content", s => s.MaintenanceBannerTitle, (s, v) => s.MaintenanceBannerTitle = v, "Title", "", "text"),
            Text(nameof(Settings.MaintenanceBannerMessage), "Content", s => s.MaintenanceBannerMessage, (s, v) => s.MaintenanceBannerMessage = v, "Message", "", "text"),
            Text(nameof(Settings.MaintenanceBannerLink), "Content", s => s.MaintenanceBannerLink, (s, v) => s.MaintenanceBannerLink = v, "Link", "MaintenanceBannerLinkHelp", "text"),
            Text(nameof(Settings.MaintenanceBannerLinkText), "Content", s => s.MaintenanceBannerLinkText, (s, v) => s.MaintenanceBannerLinkText = v, "LinkText", "MaintenanceBannerLinkTextHelp", "text"),
        ],

        _ => throw AdminGrpc.Invalid("RequiredFields"),
    };

    /// <summary>
    /// Built anew on each access because the property is expression-bodied. Every entry passes help
    /// "" through BrandText or BrandChoice, so no branding field has a description key. The colour
    /// entries use the "color" editor. LoginPageTheme and LoginPageLayout are the only entries
    /// limited to their enum's names.
    /// </summary>
    internal static IReadOnlyList<AdminSettingsField<Branding>> BrandingFields =>
    [
        BrandText(nameof(Branding.AdminConsoleTitle), "Text", b => b.AdminConsoleTitle, (b, v) => b.AdminConsoleTitle = v),
        BrandText(nameof(Branding.Copyright), "Text", b => b.Copyright, (b, v) => b.Copyright = v),
        BrandText(nameof(Branding.LoginPageTitle), "Text", b => b.LoginPageTitle, (b, v) => b.LoginPageTitle = v),
        BrandText(nameof(Branding.LoginPageText), "Text", b => b.LoginPageText, (b, v) => b.LoginPageText = v),
        BrandText(nameof(Branding.LoginPageDescription), "Text", b => b.LoginPageDescription, (b, v) => b.LoginPageDescription = v),
        BrandText(nameof(Branding.NotAuthorizedDescription), "Text", b => b.NotAuthorizedDescription, (b, v) => b.NotAuthorizedDescription = v),
        BrandText(nameof(Branding.NotAuthorizedTitle), "Text", b => b.NotAuthorizedTitle, (b, v) => b.NotAuthorizedTitle = v),
        BrandText(nameof(Branding.AppNotRunningDescription), "Text", b => b.AppNotRunningDescription, (b, v) => b.AppNotRunningDescription = v),
        BrandText(nameof(Branding.PageNotFoundDescription), "Text", b => b.PageNotFoundDescription, (b, v) => b.PageNotFoundDescription = v),
        BrandText(nameof(Branding.PageNotFoundTitle), "Text", b => b.PageNotFoundTitle, (b, v) => b.PageNotFoundTitle = v),
        BrandText(nameof(Branding.LoggedOut), "Text", b => b.LoggedOut, (b, v) => b.LoggedOut = v),
        BrandText(nameof(Branding.LoggedOutDescription), "Text", b => b.LoggedOutDescription, (b, v) => b.LoggedOutDescription = v),
        BrandText(nameof(Branding.PortalTitle), "Text", b => b.PortalTitle, (b, v) => b.PortalTitle = v),
        BrandText(nameof(Branding.HeaderColor), "Colors", b => b.HeaderColor, (b, v) => b.HeaderColor = v, "color"),
        BrandText(nameof(Branding.PrimaryColor), "Colors", b => b.PrimaryColor, (b, v) => b.PrimaryColor = v, "color"),
        BrandText(nameof(Branding.PrimaryFontColor), "Colors", b => b.PrimaryFontColor, (b, v) => b.PrimaryFontColor = v, "color"),
        BrandText(nameof(Branding.SecondaryColor), "Colors", b => b.SecondaryColor, (b, v) => b.SecondaryColor = v, "color"),
        BrandText(nameof(Branding.HeaderFontColor), "Colors", b => b.HeaderFontColor, (b, v) => b.HeaderFontColor = v, "color"),
        BrandText(nameof(Branding.SecondaryFontColor), "Colors", b => b.SecondaryFontColor, (b, v) => b.SecondaryFontColor = v, "color"),
        BrandChoice(nameof(Branding.LoginPageTheme), "Colors", b => b.LoginPageTheme, (b, v) => b.LoginPageTheme = v, Enum.GetNames<ThemePreference>()),
        BrandText(nameof(Branding.LoginPageBackgroundColor), "Colors", b => b.LoginPageBackgroundColor, (b, v) => b.LoginPageBackgroundColor = v, "color"),
        BrandText(nameof(Branding.LoginPageFontColor), "Colors", b => b.LoginPageFontColor, (b, v) => b.LoginPageFontColor = v, "color"),
        BrandText(nameof(Branding.AppBarLogo), "Images", b => b.AppBarLogo, (b, v) => b.AppBarLogo = v),
        BrandText(nameof(Branding.DarkAppBarLogo), "Images", b => b.DarkAppBarLogo, (b, v) => b.DarkAppBarLogo = v),
        BrandText(nameof(Branding.FavIcon), "Images", b => b.FavIcon, (b, v) => b.FavIcon = v),
        BrandText(nameof(Branding.LoginPageImage), "Images", b => b.LoginPageImage, (b, v) => b.LoginPageImage = v),
        BrandText(nameof(Branding.LoginPageLogoSize), "Images", b => b.LoginPageLogoSize, (b, v) => b.LoginPageLogoSize = v),
        BrandChoice(nameof(Branding.LoginPageLayout), "LoginPage", b => b.LoginPageLayout, (b, v) => b.LoginPageLayout = v, Enum.GetNames<LoginPageLayout>()),
        BrandText(nameof(Branding.LoginPageCssStylesheet), "LoginPage", b => b.LoginPageCssStylesheet, (b, v) => b.LoginPageCssStylesheet = v),
    ];

    /// <summary>
    /// A null label falls back to the key, and a null help falls back to the label (or key) plus
    /// "Description". For example, key "ApiEnvironment" with label "APIEnvironment" gives
    /// DescriptionKey "APIEnvironmentDescription". An empty-string help is not null, so it yields
    /// an empty DescriptionKey instead of a derived one. The result is a new SettingDefinition on
    /// each call.
    /// </summary>
    private static SettingDefinition Definition(string key, string group, SettingValueType type, string? label = null, string? help = null, string editor = "text") => new()
    {
        Key = key,
        GroupKey = group,
        DisplayNameKey = label ?? key,
        DescriptionKey = help ?? (label ?? key) + "Description",
        Type = type,
        Editor = editor,
    };

    /// <summary>
    /// Reading sends "" when the property is null, and writing stores null when the incoming string
    /// is empty. So an unset value such as a null ProxyUri goes out as "" and comes back as null
    /// rather than as an empty string. Any non-empty text is stored as sent.
    /// </summary>
    private static AdminSettingsField<Settings> Text(string key, string group, Func<Settings, string?> get, Action<Settings, string?> set, string? label = null, string? help = null, string editor = "text") => new(
        Definition(key, group, SettingValueType.String, label, help, editor),
        s => new SettingValue { Key = key, StringValue = get(s) ?? "" },
        (s, v) => set(s, v.StringValue.Length == 0 ? null : v.StringValue));

    /// <summary>
    /// Always uses the "checkbox" editor and the Boolean type. The bool is copied straight across
    /// in both directions with no null case.
    /// </summary>
    private static AdminSettingsField<Settings> Flag(string key, string group, Func<Settings, bool> get, Action<Settings, bool> set, string? label = null, string? help = null) => new(
        Definition(key, group, SettingValueType.Boolean, label, help, "checkbox"),
        s => new SettingValue { Key = key, BooleanValue = get(s) },
        (s, v) => set(s, v.BooleanValue));

    /// <summary>
    /// Number never passes a help key, so the description key is always the label (or key) plus
    /// "Description". Its sixth positional argument is the suffix. For example, GroomDays with
    /// "DataRetention" and "Days" gives DisplayNameKey "DataRetention", DescriptionKey
    /// "DataRetentionDescription" and SuffixKey "Days".
    /// </summary>
    private static AdminSettingsField<Settings> Number(string key, string group, Func<Settings, int> get, Action<Settings, int> set, string? label = null, string suffix = "", int? minimum = null)
    {
        var definition = Definition(key, group, SettingValueType.Integer, label, help: null, editor: "number");
        // Assigned on every number field, as an empty string when the call gives no suffix.
        definition.SuffixKey = suffix;
        // Set only when a minimum is passed, as with the MCP limits and
        // AppTokenCacheDurationSeconds, which pass 0. Other number definitions keep whatever
        // Minimum a new SettingDefinition holds. The write lambda below applies no lower bound
        // itself.
        if (minimum is not null) definition.Minimum = minimum.Value;
        // The checked cast throws OverflowException, instead of silently wrapping, when the
        // incoming IntegerValue lies outside int range. The model therefore never receives a
        // truncated number.
        return new(definition, s => new SettingValue { Key = key, IntegerValue = get(s) }, (s, v) => set(s, checked((int)v.IntegerValue)));
    }

    /// <summary>
    /// Unlike the other Settings factories, Strings requires an explicit label and help key. The
    /// editor defaults to "multiple", and enabledBy defaults to an empty string.
    /// </summary>
    private static AdminSettingsField<Settings> Strings(string key, string group, Func<Settings, List<string>?> get, Action<Settings, List<string>?> set, string label, string help, string editor = "multiple", string enabledBy = "")
    {
        var definition = Definition(key, group, SettingValueType.StringList, label, help, editor);
        // Holds the key of another setting, for example RedactSensitiveJobOutput for
        // SensitiveJobOutputKeys. PortalRole passes "", so it names none.
        definition.EnabledBy = enabledBy;
        // Reading sends a null list as an empty StringList. Writing always stores a new List
        // copied from the message values, so clearing the field stores an empty list, never null.
        // This differs from Text, which turns empty input into null.
        return new(definition, s => new SettingValue { Key = key, StringListValue = new StringList { Values = { get(s) ?? [] } } }, (s, v) => set(s, [.. v.StringListValue.Values]));
    }

    /// <summary>
    /// Passes neither label nor help, so the display key is the key and the description key is the
    /// key plus "Description". For example, NotificationLevel gets "NotificationLevelDescription".
    /// The editor comes from the caller, "radio" or "select" at the call sites.
    /// </summary>
    private static AdminSettingsField<Settings> Choice<T>(string key, string group, Func<Settings, T> get, Action<Settings, T> set, string[] values, string editor = "select") where T : struct, Enum
    {
        var definition = Definition(key, group, SettingValueType.String, editor: editor);
        // Call sites pass Enum.GetNames<T>(). ToString on a defined enum value yields one of those
        // same names, so the value read out is one of the offered choices.
        AddChoices(definition, values);
        // Enum.Parse<T> here is case-sensitive. A name that is not in the enum, or an empty
        // string, throws ArgumentException before the setter runs, so the model is left unchanged.
        return new(definition, s => new SettingValue { Key = key, StringValue = get(s).ToString() }, (s, v) => set(s, Enum.Parse<T>(v.StringValue)));
    }

    /// <summary>
    /// A null property means "use the fallback". The fallback is the only value kept as null when
    /// written, so settings left at their default stay null.
    /// </summary>
    private static AdminSettingsField<Settings> Preference(string key, Func<Settings, ActionPreference?> get, Action<Settings, ActionPreference?> set, ActionPreference fallback)
    {
        // The label is the key with "Preference" removed, so "VerbosePreference" becomes
        // "Verbose". Help "" leaves the description key empty. Every preference field shares the
        // fixed group "PreferenceVariables".
        var definition = Definition(key, "PreferenceVariables", SettingValueType.String, key.Replace("Preference", ""), "", "select");
        // Offers every ActionPreference name with Localize set to false, so each choice's label is
        // the raw enum name.
        AddChoices(definition, Enum.GetNames<ActionPreference>(), localize: false);
        // Worked example: InformationPreference has fallback Continue. A null property reads as
        // "Continue", and writing "Continue" stores null while writing "Stop" stores Stop.
        // DebugPreference behaves the same way around SilentlyContinue.
        return new(
            definition,
            s => new SettingValue { Key = key, StringValue = (get(s) ?? fallback).ToString() },
            (s, v) => { var value = Enum.Parse<ActionPreference>(v.StringValue); set(s, value == fallback ? null : value); });
    }

    /// <summary>
    /// Branding counterpart of Text, with the same mapping: null is read as "" and empty input is
    /// stored as null. Help is forced to "", so no description key is derived, and the label is
    /// always the key.
    /// </summary>
    private static AdminSettingsField<Branding> BrandText(string key, string group, Func<Branding, string?> get, Action<Branding, string?> set, string editor = "text") => new(
        Definition(key, group, SettingValueType.String, editor: editor, help: ""),
        b => new SettingValue { Key = key, StringValue = get(b) ?? "" },
        (b, v) => set(b, v.StringValue.Length == 0 ? null : v.StringValue));

    /// <summary>
    /// Branding counterpart of Choice, always with the "radio" editor and an empty description key.
    /// An unknown or empty name makes Enum.Parse&lt;T&gt; throw ArgumentException before the setter
    /// runs.
    /// </summary>
    private static AdminSettingsField<Branding> BrandChoice<T>(string key, string group, Func<Branding, T> get, Action<Branding, T> set, string[] values) where T : struct, Enum
    {
        var definition = Definition(key, group, SettingValueType.String, editor: "radio", help: "");
        // Fills the definition's allowed values and choices from the enum names passed in, so the
        // offered names match what ToString produces when the value is read.
        AddChoices(definition, values);
        return new(definition, b => new SettingValue { Key = key, StringValue = get(b).ToString() }, (b, v) => set(b, Enum.Parse<T>(v.StringValue)));
    }

    /// <summary>
    /// Adds each name twice over: once to AllowedValues, and once as a SettingChoice whose Value
    /// and Label are both that name. The caller's localize flag is copied into each choice. It
    /// defaults to true, and only Preference passes false.
    /// </summary>
    private static void AddChoices(SettingDefinition definition, IEnumerable<string> values, bool localize = true)
    {
        foreach (var value in values)
        {
            definition.AllowedValues.Add(value);
            definition.Choices.Add(new SettingChoice { Value = value, Label = value, Localize = localize });
        }
    }
}
