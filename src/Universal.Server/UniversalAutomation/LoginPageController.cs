/*
 * Serves and saves the login page setting, using only the first row of the LoginPages table. The
 * anonymous reads return the stored page or logo files only when a license is present. Without one
 * they fall back to defaults and log a warning if stored pages exist. Writes go through the
 * configuration service.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;
using ConfigurationMode = PowerShellUniversal.Utilities.Modes;

namespace UniversalAutomation;

[Authorize]
[Route("api/v1/loginPage")]
public class LoginPageController : Controller
{
    private readonly IDatabase _database;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly IUniversalConfigurationService _configService;
    private readonly IConfigurationService _configurationService;
    private readonly IIdentityService _identityService;
    private readonly ILicenseService _licenseService;
    private readonly IGitSyncService _gitSyncService;

    public LoginPageController(IDatabase database, Microsoft.Extensions.Logging.ILogger<LoginPageController> logger, IUniversalConfigurationService universalConfigurationService, IConfigurationService configurationService, IIdentityService identityService, ILicenseService licenseService, IGitSyncService gitSyncService)
    {
        _database = database;
        _logger = logger;
        _configService = universalConfigurationService;
        _identityService = identityService;
        _licenseService = licenseService;
        _configurationService = configurationService;
        _gitSyncService = gitSyncService;
    }

    [HttpGet]
	[AllowAnonymous]
	public LoginPage Get()
	{
		LoginPage? theme;

		if (_licenseService.IsLicensed())
		{
			theme = _database.LoginPages.FirstOrDefault();

			if (theme == null)
			{
				// When licensed but nothing is stored, a default page is built whose mode comes
				// from the DefaultLoginPageMode setting.
				theme = new LoginPage()
				{
					Mode = _configurationService.GetSetting(ConfigurationSetting.DefaultLoginPageMode),
					DefaultLoginPage = true
				};
			}

			// Computed on every request rather than stored, so it reflects the current admin
			// password.
			theme.DefaultAuthentication = IsDefaultAuth();

			return theme;
		}
		
		if(_database.LoginPages.Exists())
		{
			_logger.LogWarning("Login pages require a license.");
		}

		return new LoginPage()
		{
			DefaultLoginPage = true,
			DefaultAuthentication = IsDefaultAuth()
		};

	}

	private bool IsDefaultAuth()
	{
		// True while the account "admin" still accepts the password "admin".
		return _identityService.ValidatePassword("admin", "admin") is not null;
	}

	[DisallowedMode(ConfigurationMode.Demo)]
	[HttpPut]
	[HttpPost]
    [Authorize(Roles="Administrator")]
    public async Task<IActionResult> Put([FromBody] LoginPage loginPage)
    {
	    // With git sync enabled in one-way mode, edits here are rejected with 400.
	    if (_gitSyncService.IsEnabled && _gitSyncService.Behavior == GitSyncBehavior.OneWay)
	    {
		    return BadRequest();
	    }
	    
	    var identity = await _identityService.GetIdentityAsync();
        await _configService.WriteAndSyncAsync(loginPage, identity);

        // The response is read back from the database after the write, so it shows what was stored
        // rather than echoing the request body.
        return Json(_database.LoginPages.FirstOrDefault());
    }

    [HttpGet]
    [AllowAnonymous]
    [Route("logo")]
    public IActionResult GetCustomLogo()
    {
        var loginPage = _database.LoginPages.FirstOrDefault();

        return ServeImage(loginPage?.Image);
    }

    [HttpGet]
    [AllowAnonymous]
    [Route("appbarlogo")]
    public IActionResult GetAppbarLogo()
    {
        var loginPage = _database.LoginPages.FirstOrDefault();
        
        return ServeImage(loginPage?.AppBarLogo);
    }

    /// <summary>
    /// Absolute paths are served as-is, and relative ones are looked up under the AppData setting;
    /// e.g. logo.png with AppData C:\data becomes C:\data\logo.png. Every file is sent as
    /// image/png. If a set path matches no file, the client is redirected to the original value,
    /// which covers values that are URLs. Null paths and unlicensed servers get 404.
    /// </summary>
    private IActionResult ServeImage(string? path)
    {
	    var originalPath = path;
	    
	    if (_licenseService.IsLicensed())
	    {
	        if (path != null)
	        {
	            if (Path.IsPathFullyQualified(path))
	            {
	                if (System.IO.File.Exists(path))
	                {
	                    return PhysicalFile(path, "image/png");	
	                }
	            }
	            else
	            {
	                path = Path.Combine(_configurationService.GetSetting(ConfigurationSetting.AppData), path);
                
	                if (System.IO.File.Exists(path))
	                {
	                    return PhysicalFile(path, "image/png");	
	                }
	            }
                
	        
	            return Redirect(originalPath);
	        }
	    }
	    else if(_database.LoginPages.Exists())
	    {
		    _logger.LogWarning("Login pages require a license.");
	    }
        
        return NotFound();
    }
}
