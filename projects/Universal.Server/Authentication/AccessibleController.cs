using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// The route Connect-PSUServer checks its connection on (GET api/v1/accessible): answers an
/// authenticated caller (app token, Basic, cookie or Windows) with who it is signed in as, and
/// refuses everyone else with the schemes' challenge.
/// </summary>
[ApiController]
[Authorize]
[Route("api/v1/accessible")]
public class AccessibleController : ControllerBase
{
    private readonly IConfigurationService _configurationService;
    private readonly IGitSettingsService _gitSettingsService;

    public AccessibleController(IConfigurationService configurationService, IGitSettingsService gitSettingsService)
    {
        _configurationService = configurationService;
        _gitSettingsService = gitSettingsService;
    }

    [HttpGet]
    public UserInfo Get()
    {
        var roles = User.FindAll(ClaimTypes.Role).Select(m => m.Value).Distinct().ToArray();
        var git = _gitSettingsService.GetSettingsForComputer();
        return new UserInfo
        {
            Mode = _configurationService.GetSetting(ConfigurationSetting.Mode),
            Username = User.Identity?.Name,
            OneWayGitSync = git?.Remote != null && git.SyncBehavior == GitSyncBehavior.OneWay,
            ManualGitMode = git?.Remote != null && git.ManualMode,
            Roles = roles,
            BuiltInRole = RoleUtilities.HasBuiltInRole(roles)
        };
    }
}
