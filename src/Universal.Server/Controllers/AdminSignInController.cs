/*
 * Answers the admin sign-in page's single anonymous GET with an AdminSignInOptions object
 * describing what the page should show. It always reports startup status, the caller's
 * authentication state, the UI culture and the setup and login paths. While startup is not Ready
 * it returns early with only those fields. Once Ready, it reads settings, branding, enabled
 * authentication methods and identities to fill in setup-required, forms support, external
 * provider links, license and demo notices, branding values and, for signed-in users, a landing
 * path. It also consumes the one-shot login-error cookie.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;
using PowerShellUniversal.Config;
using UniversalAutomation.Common.Interfaces;
using Universal.Server.Translations;
using Role = PowerShellUniversal.Role;
using Identity = PowerShellUniversal.Identity;

namespace Universal.Server.Controllers
{
	/// <summary>
	/// Anonymous access lets the endpoint be called before anyone signs in. NoStore stops responses
	/// from being cached, so each request sees the current startup status and login error.
	/// </summary>
	[AllowAnonymous]
	[ApiExplorerSettings(IgnoreApi = true)]
	[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
	public sealed class AdminSignInController : Controller
	{
		private IConfigurationService _configurationService;
		private IStartupStateService _startup;
		private IDatabase _database;
		private ILicenseService _license;
		private IUpdateCheckService _versions;
		private readonly IStringLocalizer localizer;

		public AdminSignInController(
			IConfigurationService configurationService,
			IStartupStateService startup,
			IDatabase database,
			ILicenseService license,
			IUpdateCheckService versions,
			IStringLocalizerFactory localizers)
		{
			_configurationService = configurationService;
			_startup = startup;
			_database = database;
			_license = license;
			_versions = versions;
			localizer = localizers.Create(typeof(Resources));
		}

		[HttpGet("/api/v1/admin/signin/options")]
		public IActionResult Get()
		{
			StartupStateSnapshot startup = _startup.Current;

			AdminSignInOptions options = new AdminSignInOptions
			{
				Loading = startup.Status == StartupStateStatus.Loading,
				HasError = startup.Status == StartupStateStatus.Error,
				Message = startup.Message,
				Authenticated = User.Identity?.IsAuthenticated ?? false,
				Culture = CultureInfo.CurrentUICulture.Name,
				SetupPath = Url.Content("~/first-run"),
				BrowserLoginPath = Url.Content("~/login")
			};

			// While loading or failed, the database and configuration are not read, so providers,
			// branding and the title stay unset.
			if (startup.Status != StartupStateStatus.Ready)
			{
				return Ok(options);
			}

			// A missing Settings or Branding row falls back to a default instance, so later
			// property reads never hit null.
			Settings settings = _database.GetTable<Settings>().FirstOrDefault() ?? new Settings();
			AppSettings appSettings = _configurationService.GetSettings();
			Branding branding = _database.GetTable<Branding>().FirstOrDefault() ?? new Branding();

			// With no branding title this yields the localized "Login" text followed by " |
			// PowerShell Universal".
			options.DocumentTitle = $"{localizer["Login"]} | {branding.LoginPageTitle ?? "PowerShell Universal"}";

			var authenticationMethods = _database.GetTable<AuthenticationMethod>().Get().Where(method => !method.Disabled).ToArray();
			// Setup is required unless some identity's role name contains "administrator",
			// ignoring case. A null role name never matches. An empty identity list also makes All
			// true, so setup is required.
			options.SetupRequired = _database.Identities.ToList().All(identity => identity.RoleName?.Contains("administrator", StringComparison.CurrentCultureIgnoreCase) != true);
			options.FormsEnabled = authenticationMethods.Any(method => method.Type == AuthenticationMethodType.Form);
			// Deleting the cookie after reading it means the error is reported on one request
			// only.
			options.LoginError = Request.Cookies["login-error"];
			if (options.LoginError != null)
			{
				Response.Cookies.Delete("login-error");
			}

			var providers = new List<AdminSignInProvider>();
			// The Daldevel provider needs both disable switches off. It also needs the server to
			// be unlicensed or at least one identity linked to a Daldevel account.
			if (!settings.DisableDaldevelAccountLogin && !appSettings.DisablePSULoginPort && (!_license.IsLicensed() || _database.GetTable<Identity>().Exists(identity => identity.DaldevelAccount)))
			{
				// The port defaults to 5000. A non-numeric value or one outside 1–65535 drops the
				// provider without error.
				if (int.TryParse(appSettings.PSULoginPort ?? "5000", out int loginPort) && loginPort > 0 && loginPort <= 65535)
				{
					var builder = new UriBuilder(Uri.UriSchemeHttp, Request.Host.Host, loginPort, Url.Content("~/api/v1/signin/daldevel"));
					providers.Add(new AdminSignInProvider("Daldevel Account", builder.Uri.AbsoluteUri));
				}
			}

			(AuthenticationMethodType type, string label, string path)[] providerDefinitions =
			{
				(AuthenticationMethodType.Windows, "Windows", "windows"),
				(AuthenticationMethodType.Saml2, "SAML2", "saml2"),
				(AuthenticationMethodType.OpenIDConnect, "OpenID Connect", "openidconnect")
			};

			// Providers are listed in the order Daldevel, Windows, SAML2, OpenID Connect. Each
			// type appears once however many enabled methods share it.
			foreach ((AuthenticationMethodType type, string label, string path) in providerDefinitions)
			{
				if (authenticationMethods.Any(method => method.Type == type))
				{
					providers.Add(new AdminSignInProvider(label, Url.Content("~/api/v1/signin/" + path)));
				}
			}

			options.Providers = providers.ToArray();
			options.Information = _license.IsLicensed() ? null : localizer["FirstRunDaldevelLoginDescription"];
			options.DemoInformation = _configurationService.GetSetting(ConfigurationSetting.Mode) == "Demo" ? localizer["DemoModeLoginInfo"] : null;

			options.Branding = new AdminSignInBranding
			{
				LoginImage = branding.LoginPageImage,
				LoginTitle = branding.LoginPageTitle,
				Description = branding.LoginPageDescription ?? "The ultimate command center for your PowerShell environment.",
				Heading = branding.LoginPageText is null or "Log in to your account" ? null : branding.LoginPageText,
				Copyright = branding.Copyright ?? $"PowerShell Universal {_versions.GetCurrentVersion()} ({_versions.GetCurrentBuildVersion()}) | Daldevel Inc © {DateTime.Now.Year}",
				Theme = branding.LoginPageTheme.ToString(),
				Horizontal = branding.LoginPageLayout == LoginPageLayout.Horizontal,
				LogoSize = branding.LoginPageLogoSize,
				BackgroundColor = branding.LoginPageBackgroundColor,
				FontColor = branding.LoginPageFontColor,
				AppBarLogo = branding.AppBarLogo,
				DarkAppBarLogo = branding.DarkAppBarLogo,
				ConsoleTitle = branding.AdminConsoleTitle ?? "PowerShell Universal",
				SidebarColor = branding.SecondaryColor,
				SidebarFontColor = branding.SecondaryFontColor,
				HasCustomStylesheet = !string.IsNullOrWhiteSpace(branding.LoginPageCssStylesheet)
			};

			if (options.Authenticated)
			{
				var roles = _database.Get<Role>().Where(role => User.IsInRole(role.Name)).ToArray();
				// The matched role with the highest Priority and a DefaultRoute wins. Otherwise
				// built-in roles go to "/admin" and everyone else goes to "/portal".
				options.DefaultPath = roles.Where(role => role.DefaultRoute != null).OrderByDescending(role => role.Priority).FirstOrDefault()?.DefaultRoute
					?? (User.IsInRole("Administrator") || User.IsInRole("Operator") || User.IsInRole("Reader") || User.IsInRole("Executor") || roles.Any(role => role.BuiltIn) ? "/admin" : "/portal");
			}

			return Ok(options);
		}
	}
}
