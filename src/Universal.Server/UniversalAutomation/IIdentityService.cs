/*
 * Declares identity lookups: an asynchronous call returning an Identity, a lookup by name and
 * IdentitySource, and a call returning an AppToken.
 */
using Microsoft.AspNetCore.Http;
using PowerShellUniversal;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Net.Http;
using Swashbuckle.AspNetCore.SwaggerUI;
using Microsoft.AspNetCore.Authentication;
namespace UniversalAutomation
{
    public interface IIdentityService {
        Task<PowerShellUniversal.Identity> GetIdentityAsync();
        PowerShellUniversal.Identity GetOrCreateIdentity(string name, IdentitySource source);

        AppToken GetAppToken();
    }
}
