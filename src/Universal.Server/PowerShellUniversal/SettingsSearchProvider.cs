/*
 * Feeds settings matches into global search. A static table lists, for each settings page or tab,
 * the resource keys of its labels. SearchAsync resolves each page's route definition, drops pages
 * the caller is not licensed or authorized for, localizes the remaining labels, matches them
 * against the query and caps the count. GetPage runs lazily inside the query, so a bad page key
 * fails on the first search rather than at startup.
 */
using AntDesign;
using Microsoft.Extensions.Localization;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Services;
using UniversalAutomation.Common.Interfaces;
using Universal.Server.Translations;

namespace PowerShellUniversal
{
    [Service(typeof(ISearchProvider))]
    internal class SettingsSearchProvider : ISearchProvider
    {
        /// <summary>
        /// Each entry pairs a page key looked up in PinnedMenuCatalog with label resource keys. The
        /// optional third value becomes a tab query, so settings-branding appears four times, once
        /// per tab. Keys go to the localizer exactly as written, including the one containing
        /// spaces.
        /// </summary>
        private static readonly SettingPage[] Pages =
        [
            new("settings-general", ["UseLogoSize", "DefaultDarkTheme", "NotificationLevel", "FallbackLanguageID", "DisableFirstRun", "DisableCodeFirst", "DisableFormatOnSave", "ConfigurationFileSplatting", "FileEncoding"]),
            new("settings-features", ["HideAPIFeatures", "HideAutomationFeatures", "HideUserInterfaceFeatures", "DisableAIFeatures", "HideHomePage", "DisableDaldevelAccountLogin", "Disabled", "Roles"]),
            new("settings-automation", ["ScriptBaseFolder", "DefaultRunOn", "ConcurrentJobLimit", "McpToolRateLimitPerMinute", "McpToolConcurrentJobLimit", "MaxJobMemory", "JobHandshakeTimeout", "HideEnvironment", "HideRunAs", "HideRunLater", "HideRunOn", "LargeJobOutputBehavior", "MaxJobOutputSizeKB", "PreformattedJobOutput", "JobRunId", "RedactSensitiveJobOutput", "AdditionalSensitiveOutputKeys", "Debug", "Verbose", "Information", "Warning", "Error", "Progress", "ModuleDiscoveryFrequency", "CheckForModuleUpdates", "DisableRequiredModuleInstallation"]),
            new("settings-apis-apps", ["ApiBaseFolder", "DefaultAppsTheme"]),
            new("settings-defaults", ["DefaultEnvironment", "APIEnvironment", "SecurityEnvironment", "DontLoadRunAsProfiles"]),
            new("settings-data", ["DataRetention", "DatabaseLogRetention", "AbandonedJobRetention", "DataGroomInterval", "DisableDatabaseVault"]),
            new("settings-security", ["PasswordExpirationDays", "PasswordLength", "DefaultTokenLifetime", "MaximumTokenLifetime", "EnhancedAppTokenSecurity", "AppTokenCacheDurationSeconds", "LimitIdentities", "ContentSecurityPolicy"]),
            new("settings-network", ["ProxyURL", "ProxyCredential", "DisableUpdateCheck", "Telemetry"]),
            new("settings-maintenance", ["AdminConsoleEnabled", "PortalEnabled", "Title", "Message", "Link", "LinkText"]),
            new("settings-branding", ["AdminConsoleTitle", "Copyright", "LoginPageTitle", "LoginPageText", "LoginPageDescription", "NotAuthorizedDescription", "NotAuthorizedTitle", "AppNotRunningDescription", "PageNotFoundDescription", "PageNotFoundTitle", "LoggedOut", "Logged Out Description", "PortalTitle"], "Text"),
            new("settings-branding", ["HeaderColor", "PrimaryColor", "PrimaryFontColor", "SecondaryColor", "HeaderFontColor", "SecondaryFontColor", "LoginPageTheme", "LoginPageBackgroundColor", "LoginPageFontColor"], "Colors"),
            new("settings-branding", ["AppBarLogo", "DarkAppBarLogo", "FavIcon", "LoginPageImage", "LoginPageLogoSize"], "Images"),
            new("settings-branding", ["LoginPageLayout", "LoginPageCssStylesheet"], "LoginPage"),
            new("user-preferences", ["Theme", "Language", "AppCodeByDefault", "ShowGetStartedSetting"])
        ];

        public SettingsSearchProvider(ILicenseService licenseService, IStringLocalizer<Resources> localizer, IPermissionHandler permissionHandler)
        {
            _licenseService = licenseService;
            _localizer = localizer;
            _permissionHandler = permissionHandler;
        }

        private readonly ILicenseService _licenseService;
        private readonly IStringLocalizer<Resources> _localizer;
        private readonly IPermissionHandler _permissionHandler;

        /// <summary>
        /// Also copied into the returned group's Order.
        /// </summary>
        public int Order => 6;

        public Task<SearchResultGroup?> SearchAsync(SearchRequest request, CancellationToken cancellationToken)
        {
            // The license state is read once per search and reused for every page.
            var licensed = _licenseService.GetLicenseState().Licensed;
            // Page filtering happens before localization, so unlicensed or unauthorized pages
            // never contribute labels. Matching is a case-insensitive substring test on the
            // localized text, so results follow the current culture, and an empty query matches
            // every remaining label. Take applies after matching across all pages in table order,
            // so earlier pages fill the cap first. For example, a Colors hit links to RouterLink +
            // "?tab=Colors", and an entry with no tab links to RouterLink alone.
            var results = Pages
                .Select(page => (page, definition: GetPage(page.PageKey)))
                .Where(item => (!item.definition.RequiresLicense || licensed)
                    && _permissionHandler.IsAuthorized(request.IdentityName, request.Permissions, PermissionPolicy.GetPolicyName(item.definition.Resource, item.definition.Access)))
                .SelectMany(item => item.page.Labels.Select(key => (item.page.Tab, item.definition, value: _localizer[key].Value)))
                .Where(item => item.value.Contains(request.Query, StringComparison.OrdinalIgnoreCase))
                .Take(request.MaxResultsPerGroup)
                .Select(item => new SearchResultItem(item.value, item.definition.RouterLink + (item.Tab == null ? "" : "?tab=" + item.Tab), PageLabels.Qualified(item.definition, _localizer)))
                .ToList();

            // Returning null rather than an empty group tells the caller there is nothing to show
            // for settings.
            if (results.Count == 0)
            {
                return Task.FromResult<SearchResultGroup?>(null);
            }

            return Task.FromResult<SearchResultGroup?>(new SearchResultGroup
            {
                Key = "settings",
                DisplayName = "Settings",
                Link = "./admin/settings",
                Icon = IconType.Outline.Setting,
                Order = Order,
                Results = results
            });
        }

        /// <summary>
        /// Every page in the table must resolve to a catalog definition with a non-null RouterLink,
        /// because that link is the target of each result.
        /// </summary>
        private static PinnedMenuItemDefinition GetPage(string key)
        {
            // A missing route is treated as a configuration error. The exception surfaces from
            // SearchAsync when ToList enumerates the query.
            if (!PinnedMenuCatalog.TryGetDefinition(key, out var definition) || definition.RouterLink == null)
            {
                throw new InvalidOperationException($"Settings page '{key}' does not define an admin route.");
            }

            return definition;
        }

        /// <summary>
        /// Tab is null for pages without tabs, which leaves the link without a query string.
        /// </summary>
        private sealed record SettingPage(string PageKey, string[] Labels, string? Tab = null);
    }
}
