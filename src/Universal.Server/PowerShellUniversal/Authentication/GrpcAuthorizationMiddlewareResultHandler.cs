/*
 * Sends successful results and every non-gRPC request to the stock ASP.NET Core handler, so
 * browser sign-in redirects still happen. A failed gRPC request is handled differently. It is
 * challenged or forbidden only by the policy's schemes that do not redirect, then it gets a 401 or
 * 403 status with no Location header. That status is not applied when the response has already
 * started or already has one of those codes.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authentication.WsFederation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// Keeps browser redirect behavior for authorization failures on other requests
/// and emits explicit HTTP status codes for gRPC requests.
/// </summary>
internal sealed class GrpcAuthorizationMiddlewareResultHandler : IAuthorizationMiddlewareResultHandler
{
    private const string GrpcContentTypePrefix = "application/grpc";

    /// <summary>
    /// Schemes whose challenge or forbid would answer with a redirect. Names are compared
    /// case-sensitively, so a scheme that differs only in case is not filtered out.
    /// </summary>
    private static readonly HashSet<string> BrowserRedirectSchemes = new(StringComparer.Ordinal)
    {
        CookieAuthenticationDefaults.AuthenticationScheme,
        OpenIdConnectDefaults.AuthenticationScheme,
        WsFederationDefaults.AuthenticationScheme,
        Sustainsys.Saml2.AspNetCore2.Saml2Defaults.Scheme,
        DaldevelAuthenticationMethod.AuthenticationScheme,
    };

    private readonly AuthorizationMiddlewareResultHandler defaultHandler = new();

    public async Task HandleAsync(RequestDelegate next, HttpContext context, AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(authorizeResult);

        // The default path continues the pipeline on success, or runs the usual challenge or
        // forbid for the policy on failure.
        if (authorizeResult.Succeeded || !IsGrpcRequest(context.Request))
        {
            await defaultHandler.HandleAsync(next, context, policy, authorizeResult).ConfigureAwait(false);
            return;
        }

        // When the result is neither challenged nor forbidden, the method falls through and writes
        // nothing.
        if (authorizeResult.Challenged)
        {
            // If the policy has no non-browser schemes, no handler runs and the status is set
            // straight to 401.
            foreach (var scheme in GetNonBrowserSchemes(policy))
            {
                await context.ChallengeAsync(scheme).ConfigureAwait(false);
            }

            EnsureFailureStatusCode(context.Response, StatusCodes.Status401Unauthorized);
            return;
        }

        if (authorizeResult.Forbidden)
        {
            foreach (var scheme in GetNonBrowserSchemes(policy))
            {
                await context.ForbidAsync(scheme).ConfigureAwait(false);
            }

            EnsureFailureStatusCode(context.Response, StatusCodes.Status403Forbidden);
        }
    }

    private static bool IsGrpcRequest(HttpRequest request)
    {
        // Matches any content type starting with the prefix in any case, such as
        // application/grpc+proto. A missing header gives false.
        return request.ContentType?.StartsWith(GrpcContentTypePrefix, StringComparison.OrdinalIgnoreCase) == true;
    }

    private static IEnumerable<string> GetNonBrowserSchemes(AuthorizationPolicy policy)
    {
        // For example, the schemes Cookies, ApiKey, ApiKey give ApiKey once, so each remaining
        // handler runs a single time.
        return policy.AuthenticationSchemes
            .Where(scheme => !BrowserRedirectSchemes.Contains(scheme))
            .Distinct(StringComparer.Ordinal);
    }

    private static void EnsureFailureStatusCode(HttpResponse response, int statusCode)
    {
        // A started response can no longer change its status, and a 401 or 403 already written by
        // a scheme handler is kept.
        if (response.HasStarted || response.StatusCode == StatusCodes.Status401Unauthorized || response.StatusCode == StatusCodes.Status403Forbidden)
        {
            return;
        }

        // Clears any redirect target a handler may have set, so the gRPC client sees a plain
        // status.
        response.Headers.Location = default;
        response.StatusCode = statusCode;
    }
}
