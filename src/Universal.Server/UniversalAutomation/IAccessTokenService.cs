/*
 * Declares an asynchronous lookup that yields an access token string for an HTTP request.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using Universal.Server.Services;

namespace UniversalAutomation
{
    public interface IAccessTokenService
    {
        Task<string> GetAccessTokenAsync(HttpContext httpContext);
    }
}
