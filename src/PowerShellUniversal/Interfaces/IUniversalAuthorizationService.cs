/*
 * Checks an HTTP request's user against the given roles and returns an AuthResult.
 * supportChallenge defaults to false.
 */
using Microsoft.AspNetCore.Http;
using PowerShellUniversal.Security;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal.Interfaces;

public interface IUniversalAuthorizationService
{
    Task<AuthResult> AuthorizedAsync(HttpContext context, IEnumerable<string> role, bool supportChallenge = false);
}
