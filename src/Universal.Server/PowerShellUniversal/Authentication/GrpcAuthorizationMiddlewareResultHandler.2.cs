/*
 * Replaces the default authorization result handling only for failed gRPC requests, meaning
 * requests whose content type starts with "application/grpc" in any letter case. All other
 * requests, and every successful result, pass unchanged to the framework's own handler. For a
 * failed gRPC request, the handler challenges or forbids only those policy schemes that are not in
 * the browser-redirect set. It then sets a 401 or 403 status, unless the response has already
 * started or already carries one of those codes.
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

namespace PowerShellUniversal.Authentication
{
    internal sealed class GrpcAuthorizationMiddlewareResultHandler 
        : IAuthorizationMiddlewareResultHandler
    {
        private const string GrpcContentTypePrefix = "application/grpc";

        /// <summary>
        /// These schemes are skipped for failed gRPC requests; matching is ordinal, so "saml2"
        /// would not match "Saml2".
        /// </summary>
        private static readonly HashSet<string> BrowserRedirectSchemes
            = new(StringComparer.Ordinal)
              {
                  CookieAuthenticationDefaults.AuthenticationScheme,
                  OpenIdConnectDefaults.AuthenticationScheme,
                  WsFederationDefaults.AuthenticationScheme,
                  "Saml2",
                  DaldevelAuthenticationMethod.AuthenticationScheme
              };

        private readonly AuthorizationMiddlewareResultHandler _defaultHandler
            = new();

        public async Task HandleAsync(RequestDelegate next, HttpContext context,
            AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
        {
            ArgumentNullException.ThrowIfNull(context);
            ArgumentNullException.ThrowIfNull(policy);
            ArgumentNullException.ThrowIfNull(authorizeResult);

            // Successful results and non-gRPC requests keep the framework's default behaviour,
            // including any redirects its schemes apply.
            if (authorizeResult.Succeeded || !IsGrpcRequest(context.Request))
            {
                await _defaultHandler.HandleAsync(next, context, policy, authorizeResult)
                    .ConfigureAwait(false);

                return;
            }

            // A failed result that is neither challenged nor forbidden writes nothing and does not
            // call next.
            if (authorizeResult.Challenged)
            {
                foreach (var scheme in GetNonBrowserSchemes(policy))
                {
                    await context.ChallengeAsync(scheme).ConfigureAwait(false);
                }

                // This runs even when no scheme remains, so a policy listing only cookie
                // authentication still produces a 401.
                EnsureFailureStatusCode(context.Response, StatusCodes.Status401Unauthorized);
            }
            else if (authorizeResult.Forbidden)
            {
                foreach (var scheme in GetNonBrowserSchemes(policy))
                {
                    await context.ForbidAsync(scheme).ConfigureAwait(false);
                }

                EnsureFailureStatusCode(context.Response, StatusCodes.Status403Forbidden);
            }
        }

        private static bool IsGrpcRequest(HttpRequest request)
            => request.ContentType?.StartsWith(GrpcContentTypePrefix, StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Duplicates are removed so that each scheme is invoked once; for example,
        /// ["Bearer","Cookies","Bearer"] yields ["Bearer"].
        /// </summary>
        private static IEnumerable<string> GetNonBrowserSchemes(AuthorizationPolicy policy)
            => policy.AuthenticationSchemes
                .Where(scheme => !BrowserRedirectSchemes.Contains(scheme))
                .Distinct(StringComparer.Ordinal);

        private static void EnsureFailureStatusCode(HttpResponse response, int statusCode)
        {
            // Once headers are sent the status can no longer change, and a 401 or 403 already set
            // by a scheme is left as it is.
            if (response.HasStarted || response.StatusCode is StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden)
            {
                return;
            }

            // Prevent any browser redirects from being applied to gRPC responses.
            response.Headers.Location = default;
            response.StatusCode = statusCode;
        }
    }
}
