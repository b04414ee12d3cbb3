/*
 * Chooses ASP.NET Core's default authenticate, challenge, forbid, sign-in and sign-out schemes per
 * request from the authentication methods stored in the database, instead of from fixed options.
 * Each override calls GetDefaultScheme with a SchemeType. GetDefaultScheme picks the active
 * method, maps it to a scheme name through the three-argument GetSchemeName using the current
 * HttpContext, and resolves that name against the registered schemes. Only the authenticate path
 * may replace Cookies with Windows under IIS. The one-argument GetSchemeName is a separate mapping
 * that ignores the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using StackExchange.Profiling;
using PowerShellUniversal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace PowerShellUniversal.Authentication
{
    public class MyAuthenticationSchemeProvider : AuthenticationSchemeProvider
    {
        /// <summary>
        /// Root provider; a new scope is opened on each lookup so the database and context accessor
        /// are resolved per call and disposed with that scope.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// The base class fills this empty dictionary from the configured options; the ordinal
        /// comparer makes scheme-name lookups case-sensitive, so names returned below must match
        /// registration exactly.
        /// </summary>
        public MyAuthenticationSchemeProvider(IOptions<AuthenticationOptions> options, IServiceProvider serviceProvider)
        : base(options, new Dictionary<string, AuthenticationScheme>(StringComparer.Ordinal))
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Runs on every default-scheme request, so each lookup reads the database.
        /// allowIisFallback is true only for the authenticate default.
        /// </summary>
        private async Task<AuthenticationScheme> GetDefaultScheme(SchemeType type, bool allowIisFallback = false)
        {
            using var scope = _serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var httpContextAccessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();

            using var mp = MiniProfiler.Current.Step("AuthenticationSchemeProvider.GetDefaultScheme");
            // ToList loads every stored method before filtering in memory; the first enabled
            // method whose type isn't None wins, so when several are enabled, stored order
            // decides.
            var authMethod = database.AuthenticationMethods.ToList().FirstOrDefault(m => !m.Disabled && m.Type != AuthenticationMethodType.None);
			
            if (authMethod == null)
            {
                // With no enabled non-None method, a stored None method is used even if it is
                // marked Disabled.
                authMethod = database.AuthenticationMethods.ToList().FirstOrDefault(m => m.Type == AuthenticationMethodType.None);
            }
            
            // An empty method table still yields None, which maps to Cookies.
            if (authMethod == null)
                authMethod = new AuthenticationMethod { Type = AuthenticationMethodType.None};

            var httpContext = httpContextAccessor.HttpContext;
            // HttpContext is null outside a request; GetSchemeName then skips every header and
            // cookie check.
            var schemeName = GetSchemeName(authMethod.Type, type, httpContext);

            // Applies only when the method is Windows, the name resolved to Cookies because no
            // Windows marker was present, and the app is hosted in IIS.
            if (allowIisFallback && authMethod.Type == AuthenticationMethodType.Windows && schemeName == "Cookies" && PowerShellUniversal.Utilities.IISUtils.RunningInIis())
            {
                var identity = httpContext?.User.Identity;

                // IIS may already have authenticated the request with Windows credentials even
                // though the app's own cookie or headers were absent.
                if (identity != null && identity.IsAuthenticated)
                {
                    // Only apply the cookie override when the request is NOT a recovery/fallback request.
                    var isRecoveryRequest = WindowsAuthenticationUtilities.IsRecoveryRequest(
                        httpContext!.Request,
                        httpContext.RequestServices.GetService<IConfiguration>()?["Kestrel:BasePath"]);
                    // The cache decides from the identity's AuthenticationType whether this
                    // principal should be transformed; only then is the cookie checked.
                    var authMethodCache = httpContext.RequestServices.GetRequiredService<PowerShellUniversal.Services.IAuthMethodCache>();
                    if (!isRecoveryRequest && authMethodCache.ShouldTransformPrincipal(identity.AuthenticationType))
                    {
                        // Runs the cookie handler directly inside scheme resolution. Example: IIS,
                        // Windows method, no app cookie, identity authenticated, not a recovery
                        // request, cache says transform, cookie authentication fails, so the
                        // result becomes Windows.
                        var authData = await httpContext.AuthenticateAsync("Cookies")
                            .ConfigureAwait(false);

                        if (!authData.Succeeded)
                        {
                            schemeName = "Windows";
                        }
                    }
                }
            }
            
            // The base lookup returns null when the name isn't registered.
            return await GetSchemeAsync(schemeName);
        }

        public override Task<AuthenticationScheme> GetDefaultAuthenticateSchemeAsync()
        {
            // Only this default passes allowIisFallback, so only authentication can switch from
            // Cookies to the IIS Windows scheme.
            return GetDefaultScheme(SchemeType.Default, allowIisFallback: true);
        }

        public override Task<AuthenticationScheme> GetDefaultChallengeSchemeAsync()
        {
            return GetDefaultScheme(SchemeType.Challenge);
        }

        public override Task<AuthenticationScheme> GetDefaultForbidSchemeAsync()
        {
            // Forbid uses the Default mapping, so redirect-based methods resolve to Cookies here.
            return GetDefaultScheme(SchemeType.Default);
        }

        public override Task<AuthenticationScheme> GetDefaultSignInSchemeAsync()
        {
            return GetDefaultScheme(SchemeType.SignIn);
        }

        public override Task<AuthenticationScheme> GetDefaultSignOutSchemeAsync()
        {
            return GetDefaultScheme(SchemeType.SignOut);
        }

        /// <summary>
        /// Request-independent mapping. Windows becomes Windows when either IIS environment
        /// variable is set, and Negotiate otherwise; external providers map to their own handler
        /// regardless of SchemeType; unknown values throw.
        /// </summary>
        public static string GetSchemeName(AuthenticationMethodType type)
        {
            using var mp = MiniProfiler.Current.Step("AuthenticationSchemeProvider.GetSchemeName");
            if ((Environment.GetEnvironmentVariable("APP_POOL_ID") != null || Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") != null) && type == AuthenticationMethodType.Windows) {
                return "Windows";
            }
            return type switch {
                AuthenticationMethodType.None => "Cookies",
                AuthenticationMethodType.Form => "Cookies",
                AuthenticationMethodType.Windows => "Negotiate",
                AuthenticationMethodType.Certificate => "Certificate",
                AuthenticationMethodType.Saml2 => "Saml2",
                AuthenticationMethodType.WSFederation => "WsFederation",
                AuthenticationMethodType.OpenIDConnect => "OpenIdConnect",
                AuthenticationMethodType.Daldevel => DaldevelAuthenticationMethod.AuthenticationScheme,
                
                _ => throw new Exception("Unknown authentication method type")
            };  
        }

        /// <summary>
        /// Which default the caller wants. Only Daldevel, OpenIDConnect, Saml2 and WSFederation map
        /// differently by it: Challenge goes to the external handler, and everything else goes to
        /// Cookies.
        /// </summary>
        public enum SchemeType
        {
            Default,
            SignIn,
            SignOut,
            Challenge

        }

        /// <summary>
        /// Retrieve the authentication scheme for a given authentication method type
        /// </summary>
        /// <param name="type">Authentication method type to get for.</param>
        /// <param name="schemeType">Type of the authentication scheme</param>
        /// <param name="context">The current HTTP context</param>
        /// <returns>The authentication scheme name</returns>
        public static string GetSchemeName(AuthenticationMethodType type, SchemeType schemeType, HttpContext? context)
        {
            using var mp = MiniProfiler.Current.Step("AuthenticationSchemeProvider.GetSchemeName (type)");
            // Both configuration and basePath are null without a context, and then feed
            // GetCookieName as null.
            var configuration = context?.RequestServices?.GetService<IConfiguration>();
            var basePath = configuration?["Kestrel:BasePath"];

            // A Windows recovery request resolves to Cookies before any other check, even one
            // carrying a Basic header.
            if (type == AuthenticationMethodType.Windows && context != null &&
                WindowsAuthenticationUtilities.IsRecoveryRequest(context.Request, basePath))
            {
                return "Cookies";
            }

            // Any Authorization header starting with Basic selects Basic for every method type,
            // including None and Form.
            if (context != null && context.Request.Headers.TryGetValue("Authorization", out var headerValue) && headerValue.ToString().StartsWith("Basic"))
            {
                return "Basic";
            }

            if (type == AuthenticationMethodType.Windows)
            {
                var cookieName = WindowsAuthenticationUtilities.GetCookieName(basePath, configuration?["Kestrel:CookiePrefix"]);

                // Without the app cookie, a windows-auth cookie, any Authorization header or
                // X-Windows-Auth, the request stays on Cookies. With a null context this check is
                // skipped.
                if (context != null && 
                    !context.Request.Cookies.ContainsKey(cookieName) && 
                    !context.Request.Cookies.ContainsKey("windows-auth") && 
                    !context.Request.Headers.ContainsKey("Authorization") && 
                    !context.Request.Headers.ContainsKey("X-Windows-Auth"))
                {
                    return "Cookies";
                }

                // Example: Windows method, not in IIS, request carries X-Windows-Auth, so the
                // result is Negotiate.
                return PowerShellUniversal.Utilities.IISUtils.RunningInIis() ? "Windows" : "Negotiate";
            }

            if (type == AuthenticationMethodType.Daldevel)
                return schemeType == SchemeType.Challenge ? DaldevelAuthenticationMethod.AuthenticationScheme : "Cookies";

            if (type == AuthenticationMethodType.None || type == AuthenticationMethodType.Form)
                return "Cookies";

            if (type == AuthenticationMethodType.Certificate)
                return "Certificate";

            if (type == AuthenticationMethodType.OpenIDConnect)
            {
                // Sign-in and sign-out stay on Cookies, so the external handler is used only to
                // start a login.
                return schemeType switch
                {
                    SchemeType.Default => "Cookies",
                    SchemeType.Challenge => "OpenIdConnect",
                    SchemeType.SignOut => "Cookies",
                    SchemeType.SignIn => "Cookies",
                    _ => "Cookies"
                };
            }

            if (type == AuthenticationMethodType.Saml2)
            {
                // Same split as OpenID Connect, with Saml2 handling only the challenge.
                return schemeType switch
                {
                    SchemeType.Default => "Cookies",
                    SchemeType.Challenge => "Saml2",
                    SchemeType.SignOut => "Cookies",
                    SchemeType.SignIn => "Cookies",
                    _ => "Cookies"
                };
            }

            if (type == AuthenticationMethodType.WSFederation)
            {
                // Same split, with WsFederation handling only the challenge.
                return schemeType switch
                {
                    SchemeType.Default => "Cookies",
                    SchemeType.Challenge => "WsFederation",
                    SchemeType.SignOut => "Cookies",
                    SchemeType.SignIn => "Cookies",
                    _ => "Cookies"
                };
            }
            
            // Reached for any enum value not handled above, such as an undefined value cast to the
            // enum.
            throw new Exception("Unknown authentication method type");
        }
    }
}
