/*
 * Starts, stops and restarts the security proxy and sends it login and authorization requests.
 * Security aliases PowerShellUniversal.Security, so this ClaimsPrincipal is not the
 * System.Security.Claims type.
 */
using PowerShellUniversal;
using System.Collections.Generic;
using System.Threading.Tasks;
using Security = PowerShellUniversal.Security;

namespace Universal;

public interface ISecurityProxy
{
    Task RestartAsync();
    Task StartAsync();
    Task StopAsync();
    Task<Security.AuthenticationResult> AuthenticateAsync(string userName, string password, Dictionary<string, string> variables, Dictionary<string, string> headers, Dictionary<string, string> cookies);
    Task<Security.AuthorizationResult> AuthorizeAsync(Security.ClaimsPrincipal claimsPrincipal, IEnumerable<Role> roles, string userInfo);
}
