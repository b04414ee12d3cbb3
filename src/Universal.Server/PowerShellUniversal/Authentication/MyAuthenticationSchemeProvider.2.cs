/*
 * Decides which registered ASP.NET Core authentication scheme handles the authenticate, challenge,
 * forbid, sign-in and sign-out steps, using the authentication methods stored in the database.
 * Each default-scheme override calls GetDefaultScheme with an operation kind. GetDefaultScheme
 * picks one method, passes its type, that kind and the current HttpContext to the three-argument
 * GetSchemeName, and looks the resulting name up among the registered schemes. The request itself
 * can change the answer: a Basic Authorization header, a recovery request or missing Windows
 * cookies and headers all move resolution away from the method's own scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using StackExchange.Profiling;

namespace PowerShellUniversal.Authentication
{
    public class MyAuthenticationSchemeProvider : AuthenticationSchemeProvider
    {
        IServiceProvider _serviceProvider;
        public MyAuthenticationSchemeProvider(IOptions<AuthenticationOptions> options, IServiceProvider serviceProvider)
            : base(options, new Dictionary<string, AuthenticationScheme>(StringComparer.Ordinal))
        {
            _serviceProvider = serviceProvider;
        }

        private async Task<AuthenticationScheme?> GetDefaultScheme(SchemeType type)
        {
            // A new scope on each call lets scoped services such as the database be resolved here
            // and disposed once the lookup finishes.
            using (var scope = _serviceProvider.CreateScope())
            {                
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();

                using (MiniProfiler.Current.Step("AuthenticationSchemeProvider.GetDefaultScheme"))
                {
                    // Materialized once so both searches below scan the same list.
                    var methods = database.AuthenticationMethods.ToList();

                    // Preference order is the first enabled method that is not None, then the
                    // first None method whether disabled or not, then a fresh None method. For
                    // example, [OpenIDConnect disabled, Windows enabled] picks Windows, while
                    // [OpenIDConnect disabled] alone falls through to a new None method, which
                    // resolves to Cookies.
                    var method = methods.FirstOrDefault(m => !m.Disabled && m.Type != AuthenticationMethodType.None) ?? 
                                    methods.FirstOrDefault(m => m.Type == AuthenticationMethodType.None) ?? 
                                    new AuthenticationMethod { Type = AuthenticationMethodType.None };
                    
                    var name = MyAuthenticationSchemeProvider.GetSchemeName(method.Type, type, accessor.HttpContext);
                    
                    // The base provider returns null when no scheme is registered under this name.
                    return await GetSchemeAsync(name);
                }
            }
        }

        public override Task<AuthenticationScheme?> GetDefaultAuthenticateSchemeAsync()
        {
            return GetDefaultScheme(SchemeType.Default);
        }

        public override Task<AuthenticationScheme?> GetDefaultChallengeSchemeAsync()
        {
            return GetDefaultScheme(SchemeType.Challenge);
        }

        public override Task<AuthenticationScheme?> GetDefaultForbidSchemeAsync()
        {
            // Forbid resolves the same way as authenticate, because SchemeType has no separate
            // forbid member.
            return GetDefaultScheme(SchemeType.Default);
        }

        public override Task<AuthenticationScheme?> GetDefaultSignInSchemeAsync()
        {
            return GetDefaultScheme(SchemeType.SignIn);
        }

        public override Task<AuthenticationScheme?> GetDefaultSignOutSchemeAsync()
        {
            return GetDefaultScheme(SchemeType.SignOut);
        }

        public static string GetSchemeName(AuthenticationMethodType type)
        {
            using (MiniProfiler.Current.Step("AuthenticationSchemeProvider.GetSchemeName"))
            {
                // When either of these environment variables is present, Windows maps to the
                // Windows scheme instead of Negotiate; other types fall through to the switch.
                if ((Environment.GetEnvironmentVariable("APP_POOL_ID") != null || Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") != null) && type == AuthenticationMethodType.Windows)
                {
                    return "Windows";
                }

                return type switch
                {
                    AuthenticationMethodType.Daldevel => DaldevelAuthenticationMethod.AuthenticationScheme,
                    AuthenticationMethodType.Windows => "Negotiate",
                    AuthenticationMethodType.Certificate => "Certificate",
                    AuthenticationMethodType.None => "Cookies",
                    AuthenticationMethodType.WsFederation => "WsFederation",
                    AuthenticationMethodType.OpenIDConnect => "OpenIdConnect",
                    AuthenticationMethodType.Saml2 => "Saml2",
                    _ => throw new Exception("Unknown authentication method type")
                };
            }
        }

        /// <summary>
        /// Checks run in a fixed order: recovery requests first, then any Basic Authorization
        /// header, which wins over every method type, then the per-type rules. If the context is
        /// null, the request-based checks are skipped.
        /// </summary>
        public static string GetSchemeName(AuthenticationMethodType type, SchemeType schemeType, HttpContext? context)
        {
            using (MiniProfiler.Current.Step("AuthenticationSchemeProvider.GetSchemeName (type)"))
            {
                var configuration = context?.RequestServices?.GetService<IConfiguration>();
                var basePath = configuration?["Kestrel:BasePath"];

                // Recovery requests use cookie authentication
                if (type == AuthenticationMethodType.Windows && context != null && WindowsAuthenticationUtilities.IsRecoveryRequest(context.Request, basePath))
                {
                    return "Cookies";
                }

                // Basic auth is special.. Sometimes set even when using other methods
                if (context != null && context.Request.Headers.TryGetValue("Authorization", out var authHeader) &&
                    authHeader.ToString().StartsWith("Basic"))
                {
                    return "Basic";
                }
                
                if (type == AuthenticationMethodType.Windows)
                {
                    var cookieName = WindowsAuthenticationUtilities.GetCookieName(basePath, configuration?["Kestrel:CookiePrefix"]);

                    // No cookie and no auth header yet.. Use cookie authentication
                    if (context != null && !context.Request.Cookies.ContainsKey(cookieName) && 
                        !context.Request.Cookies.ContainsKey("windows-auth") &&
                        !context.Request.Headers.ContainsKey("Authorization") &&
                        !context.Request.Headers.ContainsKey("X-Windows-Auth"))
                    {
                        return "Cookies";
                    }

                    return PowerShellUniversal.Utilities.IISUtils.RunningInIis() ? "Windows" : "Negotiate";
                }

                if (type == AuthenticationMethodType.Daldevel)
                {
                    return schemeType == SchemeType.Challenge ? DaldevelAuthenticationMethod.AuthenticationScheme : "Cookies";
                }

                if (type == AuthenticationMethodType.None)
                {
                    return "Cookies";
                }

                if (type == AuthenticationMethodType.Certificate)
                {
                    return "Certificate";
                }

                if (type == AuthenticationMethodType.OpenIDConnect)
                {
                    // Only the challenge goes to the external provider, while the session is kept
                    // by the cookie scheme; the default arm sends any other operation there too.
                    return schemeType switch
                    {
                        SchemeType.Default => "Cookies",
                        SchemeType.Challenge => "OpenIdConnect",
                        SchemeType.SignOut => "Cookies",
                        SchemeType.SignIn => "Cookies",
                        _ => "Cookies",
                    };
                }

                if (type == AuthenticationMethodType.Saml2)
                {
                    return schemeType switch
                    {
                        SchemeType.Default => "Cookies",
                        SchemeType.Challenge => "Saml2",
                        SchemeType.SignOut => "Cookies",
                        SchemeType.SignIn => "Cookies",
                        _ => "Cookies",
                    };
                }

                if (type == AuthenticationMethodType.WsFederation)
                {
                    return schemeType switch
                    {
                        SchemeType.Default => "Cookies",
                        SchemeType.Challenge => "WsFederation",
                        SchemeType.SignOut => "Cookies",
                        SchemeType.SignIn => "Cookies",
                        _ => "Cookies",
                    };
                }

                // Reached for any method type that none of the checks above handles.
                throw new Exception("Unknown authentication method type");
            }
        }

        /// <summary>
        /// Names the authentication operation a default scheme is being resolved for. For Daldevel,
        /// OpenIDConnect, Saml2 and WsFederation, it decides between Cookies and the provider's own
        /// scheme.
        /// </summary>
        public enum SchemeType
        {
            Default,
            SignIn,
            SignOut,
            Challenge
        }
    }
}
