/*
 * Declares one asynchronous authorization check: from the HttpContext, an implementation decides
 * whether the request meets the given roles, with an optional challenge flag, and returns an
 * AuthResult.
 */
using System.Reflection.Metadata.Ecma335;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.Extensions.Options;

namespace Universal.Server.Services
{
    public interface IUniversalAuthorizationService
    {
        Task<AuthResult> AuthorizedAsync(HttpContext context, IEnumerable<string> role, bool supportChallenge = false);
    }
}
