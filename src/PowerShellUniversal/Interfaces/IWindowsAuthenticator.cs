/*
 * Signs in with a username and password, returning an AuthenticationResult.
 */
using PowerShellUniversal.Security;
using System.Threading.Tasks;

namespace PowerShellUniversal.Interfaces;

public interface IWindowsAuthenticator
{
    Task<AuthenticationResult> LoginAsync(string username, string password);
}
