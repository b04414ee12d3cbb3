/*
 * Produces a claims principal from an input principal and the HTTP context; cache defaults to
 * false and userInfo to null.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IClaimsEvaluator
    {
        Task<ClaimsPrincipal> EvaluateAsync(ClaimsPrincipal principal, HttpContext httpContext, bool cache = false, string userInfo = null);
    }
}
