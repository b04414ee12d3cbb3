/*
 * Sets up OpenID Connect sign-in against an external identity provider and decides how sign-ins
 * are accepted, rejected and cached. The provider's address is chosen by a configuration setting.
 * When the authorization code arrives, the post-login redirect is rewritten to a server sign-in
 * endpoint carrying an id read from the authentication properties. After token validation,
 * ValidateAndUpdateIdentityAsync requires a username and a verified email, then creates or updates
 * the stored identity. Remote failures are logged, their message is cached under a new GUID, and
 * the browser is sent to a login-error page. ReloadLicensesAndCacheIdentityAsync refreshes
 * licenses and caches the principal under a prefixed copy of that same id.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Interfaces;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal
{
    [Service(typeof(IDaldevelAuthenticationMethod), ServiceLifetime.Transient, false)]
    public class DaldevelAuthenticationMethod : IAuthenticationMethod, IDaldevelAuthenticationMethod
    {
        /// <summary>
        /// Standard OpenID Connect scopes; offline_access asks the provider for a refresh token.
        /// </summary>
        private static readonly string[] Scopes = new[] { "openid", "profile", "email", "offline_access" };

        public static readonly string AuthenticationScheme = "Daldevel";
        public static readonly string CallbackPath = "/rdm-auth-loopback";
        /// <summary>
        /// Prefix for the principal's memory-cache key, e.g. id "abc" is stored as "daldevel-abc".
        /// </summary>
        public static readonly string AuthIdPrefix = "daldevel-";
        /// <summary>
        /// Key in AuthenticationProperties.Items holding the sign-in id; both readers use the
        /// indexer, so a missing entry throws KeyNotFoundException.
        /// </summary>
        public static readonly string DevoAuthProperty = "DevoAuthId";

        public string SchemeName => AuthenticationScheme;
        public bool DynamicConfiguration => false;

        public void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration)
        {
            builder.AddOpenIdConnect(AuthenticationScheme, "Daldevel", options =>
            {
                SetOpenIdConnectionOptions(options, configuration);

                // Authorization code flow, which is what makes OnAuthorizationCodeReceived fire.
                options.ResponseType = "code";
                options.Events = new OpenIdConnectEvents
                {
                    OnAuthorizationCodeReceived = async ctx =>
                    {
                        // Gives the async lambda an await; it has no other effect.
                        await Task.CompletedTask;

                        // The original return URL must be present and absolute, because new
                        // Uri(url) below throws on a relative or malformed value.
                        if (ctx.Properties == null || !ctx.Properties.Items.TryGetValue("PSUReturnUrl", out var url) || string.IsNullOrEmpty(url))
                        {
                            throw new InvalidOperationException("Return URL not found in authentication properties.");
                        }

                        var id = ctx.Properties.Items[DevoAuthProperty];
                        var returnUri = new Uri(url);
                        // ".redirect" is where AuthenticationProperties keeps the post-sign-in
                        // redirect, so the browser goes to the sign-in endpoint instead of
                        // straight back to the return URL.
                        ctx.Properties.Items[".redirect"] = BuildAuthorizationCodeRedirectUri(returnUri, id).ToString();
                    },
                    OnTokenValidated = async (TokenValidatedContext ctx) =>
                    {
                        if (ctx.Principal == null)
                        {
                            ctx.Fail("Invalid Daldevel authentication principal.");
                            return;
                        }

                        // Resolved through the interface, so the validation that runs is whatever
                        // implementation the container holds for IDaldevelAuthenticationMethod.
                        var identityValidator = ctx.HttpContext.RequestServices.GetRequiredService<IDaldevelAuthenticationMethod>();
                        var logger = ctx.HttpContext.RequestServices.GetService<ILogger<DaldevelAuthenticationMethod>>();
                        // Claims are read before validation, so the log lines show the incoming
                        // values even when the principal is replaced.
                        var username = ctx.Principal.FindFirstValue("preferred_username");
                        var emailVerified = ctx.Principal.FindFirstValue("email_verified");

                        try
                        {
                            // Only UnauthorizedAccessException becomes a failed authentication;
                            // any other exception propagates out of the handler.
                            ctx.Principal = await identityValidator.ValidateAndUpdateIdentityAsync(ctx.Principal, ctx.HttpContext);
                            logger?.LogInformation(
                                "Daldevel authentication succeeded for {Username}; email_verified={EmailVerified}.",
                                username,
                                emailVerified);
                        }
                        catch (UnauthorizedAccessException exception)
                        {
                            logger?.LogWarning(
                                exception,
                                "Daldevel authentication rejected for {Username}; email_verified={EmailVerified}.",
                                username,
                                emailVerified);
                            ctx.Fail(exception.Message);
                        }
                    },
                    // Logs the failure and redirects to the shared login error page with the provider message,
                    // then suppresses the default response.
                    OnRemoteFailure = ctx =>
                    {
                        var logger = ctx.HttpContext.RequestServices.GetRequiredService<ILogger<DaldevelAuthenticationMethod>>();
                        logger.LogWarning(ctx.Failure, "Daldevel authentication failed.");

                        // Properties can be null here; creating an empty set lets the removal and
                        // redirect below run, and the error URL then falls back to a relative
                        // path.
                        ctx.Properties ??= new();
                        // Drops the redirect written on code receipt so a failed sign-in cannot
                        // continue to the sign-in endpoint.
                        ctx.Properties.Items.Remove(".redirect");
                        RedirectToLoginErrorPage(ctx.HttpContext, configuration, ctx.Properties, ctx.Failure?.Message);

                        // Stops the handler's default failure handling so the 302 set by
                        // RedirectToLoginErrorPage is the response sent.
                        ctx.HandleResponse();
                        return Task.CompletedTask;
                    },
                };
                // prompt=login makes the provider ask for credentials again even when a session
                // already exists.
                options.AdditionalAuthorizationParameters.Add("prompt", "login");
                options.AdditionalAuthorizationParameters.Add("acr_values", "1");
                foreach (var scope in Scopes)
                {
                    options.Scope.Add(scope);
                }
            });
        }

        internal static Uri BuildAuthorizationCodeRedirectUri(Uri returnUri, string id)
        {
            var builder = new UriBuilder(returnUri.Scheme, returnUri.Host, returnUri.Port, "/api/v1/signin/daldevel")
            {
                Query = $"id={id}&returnUrl={Uri.EscapeDataString(returnUri.PathAndQuery + returnUri.Fragment)}",
            };

            return builder.Uri;
        }

        public void AddServices(IServiceCollection services)
        {
        }

        public void Configure(IServiceProvider serviceProvider, IAuthenticationSchemeProvider authenticationSchemeProvider)
        {
        }

        public async Task<ClaimsPrincipal> ValidateAndUpdateIdentityAsync(ClaimsPrincipal claimsPrincipal, HttpContext httpContext)
        {
            var identityService = httpContext.RequestServices.GetRequiredService<IIdentityService>();

            var username = claimsPrincipal.FindFirstValue("preferred_username");
            if (string.IsNullOrEmpty(username))
            {
                throw new UnauthorizedAccessException("Daldevel Account username claim not found.");
            }

            var emailVerified = claimsPrincipal.FindFirstValue("email_verified");
            // The check is exact and case-sensitive, so "True" or "1" is rejected.
            if (string.IsNullOrEmpty(emailVerified) || emailVerified != "true")
            {
                throw new UnauthorizedAccessException("Daldevel Account email not verified.");
            }

            // The null-forgiving operator is backed by the empty check above.
            var identity = identityService.GetOrCreateIdentity(username!, PowerShellUniversal.IdentitySource.Daldevel);
            identity.DaldevelAccount = true;

            var db = httpContext.RequestServices.GetRequiredService<IDatabase>();

            //As this is the first user, we will make them admin.
            var count = await db.GetTable<Identity>().CountAsync();

            // The count includes this identity, so it equals 1 only when this account is the only
            // row in the table; that account is then given the Administrator role.
            if (count == 1)
            {
                identity.RoleName = "Administrator";
                claimsPrincipal = claimsPrincipal.AddRoles(new[] { "Administrator" });
            }

            // Persists the DaldevelAccount flag and any role assigned above.
            await identityService.UpdateIdentityAsync(identity);

            return claimsPrincipal;
        }

        public async Task ReloadLicensesAndCacheIdentityAsync(ClaimsPrincipal claimsPrincipal, HttpContext httpContext, AuthenticationProperties authenticationProperties)
        {
            var cache = httpContext.RequestServices.GetRequiredService<IMemoryCache>();
            var licenseService = httpContext.RequestServices.GetRequiredService<ILicenseService>();
            // Licenses are refreshed before the principal is cached, so a later pickup of the
            // cached sign-in sees current licensing.
            await licenseService.CacheLicenses(true);

            var id = authenticationProperties.Items[DevoAuthProperty];

            var configuration = httpContext.RequestServices.GetRequiredService<IConfiguration>();
            // Defaults to 300 seconds; a configured value of "0", "-5" or "abc" is ignored and
            // leaves 300.
            var expirationSeconds = 300;
            var configValue = configuration["Authentication:Daldevel:CacheExpirationSeconds"];
            if (!string.IsNullOrEmpty(configValue) && int.TryParse(configValue, out var seconds) && seconds > 0)
            {
                expirationSeconds = seconds;
            }

            // Absolute expiry: the entry is dropped expirationSeconds after caching, however often
            // it is read.
            cache.Set($"{AuthIdPrefix}{id}", claimsPrincipal, DateTimeOffset.Now.AddSeconds(expirationSeconds));
        }

        internal static void RedirectToLoginErrorPage(HttpContext httpContext, IConfiguration configuration, AuthenticationProperties? authenticationProperties, string errorMessage)
        {
            // The GUID lets the error page fetch the message from the cache without putting its
            // text in the URL.
            var errorId = Guid.NewGuid().ToString();
            var cache = httpContext.RequestServices.GetRequiredService<IMemoryCache>();
            // The message expires 30 minutes after being cached; a null message is stored as
            // "Unknown error.".
            cache.Set(errorId, errorMessage ?? "Unknown error.", TimeSpan.FromMinutes(30));

            var redirectUrl = BuildLoginErrorPageRedirectUrl(configuration, authenticationProperties, errorId);
            if (authenticationProperties != null)
            {
                // Keeps the properties' redirect in step with the Location header.
                authenticationProperties.Items[".redirect"] = redirectUrl;
            }

            var logger = httpContext.RequestServices.GetService<ILogger<DaldevelAuthenticationMethod>>();
            logger?.LogInformation("Redirecting failed Daldevel authentication to {RedirectUrl}.", redirectUrl);
            // The redirect is written straight to the response, which is why the caller must call
            // HandleResponse afterwards.
            httpContext.Response.StatusCode = StatusCodes.Status302Found;
            httpContext.Response.Headers.Location = redirectUrl;
        }

        private static string BuildLoginErrorPageRedirectUrl(IConfiguration configuration, AuthenticationProperties? authenticationProperties, string errorId)
        {
            // A trailing slash is trimmed, e.g. "/psu/" gives "/psu/login-error"; with no base
            // path the result is "/login-error".
            var basePath = configuration["Kestrel:BasePath"]?.TrimEnd('/') ?? string.Empty;
            var endpointPath = $"{basePath}/login-error";

            if (authenticationProperties?.Items.TryGetValue("PSUReturnUrl", out var returnUrl) == true && Uri.TryCreate(returnUrl, UriKind.Absolute, out var returnUri))
            {
                var builder = new UriBuilder(returnUri.Scheme, returnUri.Host, returnUri.Port, endpointPath)
                {
                    Query = $"error_id={Uri.EscapeDataString(errorId)}",
                };

                return builder.Uri.ToString();
            }

            // Without a usable return URL the redirect is relative to the current host.
            return $"{endpointPath}?error_id={Uri.EscapeDataString(errorId)}";
        }

        private void SetOpenIdConnectionOptions(Microsoft.AspNetCore.Authentication.OpenIdConnect.OpenIdConnectOptions options, IConfiguration configuration)
        {
            // Only the exact value "dev" picks the development authority; a missing or different
            // value uses the production one.
            var environment = configuration["Authentication:Daldevel:Environment"];

            if (environment == "dev")
            {
                options.Authority = "https://login.identity-dev.example";
                options.ClientId = "<DEV_CLIENT_ID>";
                options.CallbackPath = CallbackPath;
            }
            else
            {
                options.Authority = "https://login.identity.example";
                options.ClientId = "<CLIENT_ID>";
                options.CallbackPath = CallbackPath;
            }
        }
    }
}
