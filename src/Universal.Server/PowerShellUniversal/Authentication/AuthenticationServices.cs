/*
 * Registers the server's authentication and authorization services and sets up its sign-in schemes
 * from configuration and plugins. AddAuthenticationServices first registers the identity,
 * authorization and token services. It then builds one authentication builder with a custom "PSU"
 * scheme, JWT bearer, cookies, each plugin's schemes and a "Deny" scheme, plus client certificates
 * and Negotiate depending on settings and environment. The JWT, cookie and certificate events send
 * the signed-in principal through IClaimsEvaluator, so claims are computed the same way whichever
 * scheme accepted the user. Plugins are asked for their services before the builder exists and for
 * their schemes after the built-in ones.
 */
namespace PowerShellUniversal.Authentication;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication.ExtendedProtection;
using System.Threading.Tasks;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Certificate;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal.Interfaces;
using Microsoft.Extensions.Logging;
using Universal;
using PowerShellUniversal.Extensibility;
using UniversalAutomation;
using Invio.Extensions.Authentication.JwtBearer;

public static class AuthenticationServices
{
    public static IServiceCollection AddAuthenticationServices(this IServiceCollection services, IConfiguration configuration, IPluginService pluginService)
    {
        PowerShellUniversal.Services.ServiceRegistrar.RegisterAssembly(typeof(AuthenticationServices).Assembly);

        services.AddTransient<IIdentityService, IdentityService>();
        services.AddSingleton<ISecurityProxy, SecurityProxy>();
        services.AddTransient<IClaimsEvaluator, ClaimsEvaluator>();
        
        services.AddSingleton<IAuthorizationHandler, PermissionHandler>();
        services.AddSingleton<IAuthorizationMiddlewareResultHandler, GrpcAuthorizationMiddlewareResultHandler>();
        services.AddTransient<IFormsAuthenticationService, FormsAuthenticationService>();
        services.AddSingleton<IUniversalAuthorizationService, UniversalAuthorizationService>();
        // Replaces the framework's default scheme provider with a singleton, so scheme lookup for
        // every request goes through this type.
        services.AddSingleton<IAuthenticationSchemeProvider, MyAuthenticationSchemeProvider>();
        services.AddTransient<IAuthorizationPolicyProvider, AuthorizationProvider>(); 
        services.AddTransient<UniversalAutomation.Common.Interfaces.IJwtGenerator, JwtGenerator>();
        services.AddTransient<AppTokenPrincipalFactory>();
        services.AddScoped<AuthenticationService>();
    
        services.AddTransient<UniversalAutomation.Common.Interfaces.IAppTokenService, AppTokenService>();

        // Built once and shared by the JWT bearer handler for every request; reading configuration
        // again later has no effect on it.
        TokenValidationParameters tokenValidationParameters = JwtTokenValidationParametersFactory.Create(configuration, true);
        
        // Missing or non-numeric values fall back to 25, so "abc" or an empty setting gives a
        // 25-minute cookie lifetime.
        if (!int.TryParse(configuration["Authentication:SessionTimeout"], out int timeout))
        {
            timeout = 25;
        }

        services.AddSingleton<PostConfigureNegotiateOptions>();
        // Materialized with ToList so that both loops below walk the same plugin instances in the
        // same order.
        var authenticationMethods = pluginService.GetFeatures<IAuthenticationMethod>().ToList();

        foreach (var method in authenticationMethods)
        {
            // Runs before AddAuthentication is called so plugin services are registered before any
            // scheme that may depend on them.
            method.AddServices(services);
        }

        // Defaults to false when the key is absent, which keeps the whole ticket inside the
        // cookie.
        bool storeCookiesOnServer = configuration.GetValue<bool>("Authentication:StoreAuthSessionsOnServer", false);

        var authBuilder = services.AddAuthentication()
            .AddScheme<IntegratedOptions, IntegratedHandler>("PSU", options => {})
            .AddJwtBearer(x => 
            {
                x.RequireHttpsMetadata = false;
                x.IncludeErrorDetails = true;
                x.TokenValidationParameters = tokenValidationParameters;
                x.SaveToken = true;
                x.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        // Read unconditionally, but only used below when the path matches a hub
                        // route.
                        var accessToken = context.Request.Query["access_token"];

                        // If the request is for our hubs (the signed-in clients' one is /autheventhub)...
                        var path = context.HttpContext.Request.Path;
                        if (!string.IsNullOrEmpty(accessToken) &&
                            (path.StartsWithSegments("/eventhub") || path.StartsWithSegments("/autheventhub")))
                        {
                            context.Token = accessToken;
                        }

                        // Runs after the query-string check, so a valid X-PSU-Authorization header
                        // overrides a hub access_token. If neither sets context.Token, the handler
                        // falls back to the standard Authorization header.
                        if (context.Request.Headers.ContainsKey("X-PSU-Authorization"))
                        {
                            var headerValue = context.Request.Headers["X-PSU-Authorization"].ToString();
                            // The prefix match is case-sensitive and needs the trailing space:
                            // "Bearer abc " yields "abc", while "bearer abc" is ignored.
                            if (headerValue.StartsWith("Bearer "))
                            {
                                context.Token = headerValue.Substring("Bearer ".Length).Trim();
                            }
                        }

                        return Task.CompletedTask;
                    },
                    OnTokenValidated = async ctx =>
                    {
                        // With a discovery document configured, the app-token lookup below is
                        // skipped entirely, and the principal is kept as validated unless claims
                        // evaluation is switched on.
                        if (!string.IsNullOrEmpty(configuration["Jwt:DiscoveryDocument"]))
                        {
                            // An exact string comparison, so "True" or "1" leaves evaluation off.
                            if (configuration["Jwt:EvaluateClaims"] != "true")
                            {
                                return;
                            }

                            if (ctx.Principal == null)
                            {
                                ctx.Fail("Invalid token");
                                return;
                            }

                            var evaluator = ctx.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();

                            ctx.Principal = await evaluator.EvaluateAsync(ctx.Principal, ctx.HttpContext, false, null);

                            return;
                        }
                        

                        // Only JsonWebToken instances can be checked against the app-token store;
                        // any other token type is rejected in the else branch.
                        if (ctx.SecurityToken is JsonWebToken jwt)
                        {
                            var tokenService = ctx.HttpContext.RequestServices.GetRequiredService<UniversalAutomation.Common.Interfaces.IAppTokenService>();

                            // A signature-valid JWT still fails here if the token service does not
                            // recognise its encoded form, so tokens unknown to that service are
                            // refused.
                            if (!tokenService.IsValid(jwt.EncodedToken, out AppToken token))
                            {
                                ctx.Fail("Invalid token");
                                return;
                            }

                            // Attach permissions as claims
                            ctx.Principal = ctx.Principal.AddPermissions(token.Permissions);

                            // Permissions are attached before this check, so app tokens carry
                            // their permissions even when claims evaluation is off.
                            if (configuration["Jwt:EvaluateClaims"] != "true")
                            {
                                return;
                            }

                            var evaluator = ctx.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();

                            ctx.Principal = await evaluator.EvaluateAsync(ctx.Principal, ctx.HttpContext, false, null);
                        }
                        else
                        {
                            ctx.Fail("Invalid token");
                            return;
                        }

                        await Task.CompletedTask;
                    }
                };
            })
            .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, x => {
                // With a server-side store the cookie holds only a key to the ticket kept in
                // memory, so those sessions are lost when the process restarts.
                x.SessionStore = storeCookiesOnServer ? new InMemorySessionTicketStore() : null;
                x.SlidingExpiration = true;
                x.ExpireTimeSpan = TimeSpan.FromMinutes(timeout);
                // Setting MaxAge makes the browser keep the cookie for the same span as the
                // server-side expiry instead of dropping it when the browser closes.
                x.Cookie.MaxAge = x.ExpireTimeSpan;
                x.LoginPath = "/login";
                x.AccessDeniedPath = "/unauthorized";

                x.Events = new CookieAuthenticationEvents
                {
                    OnRedirectToLogin = ctx => {
                        // The query string is kept so the user returns to the exact URL:
                        // "/jobs?id=5" becomes the escaped "%2Fjobs%3Fid%3D5".
                        string path = ctx.Request.Path.HasValue ? ctx.Request.Path.Value : "/";
                        path += ctx.Request.QueryString.ToString();

                        string returnUrl = Uri.EscapeDataString(path);
                        
                        var db = ctx.HttpContext.RequestServices.GetRequiredService<IDatabase>();

                        // An enabled Windows authentication method sends unauthenticated users to
                        // Windows sign-in instead of the login page.
                        if (db.AuthenticationMethods.Any(m => m.Type == AuthenticationMethodType.Windows && !m.Disabled))
                        {
                            // If Kestrel:BasePath is unset, the null-conditional yields null,
                            // which concatenates as empty, giving
                            // "/api/v1/signin/windows?returnUrl=...".
                            ctx.Response.Redirect(configuration["Kestrel:BasePath"]?.TrimEnd('/') + "/api/v1/signin/windows?returnUrl=" + returnUrl);
                        }
                        else 
                        {
                            ctx.Response.Redirect(configuration["Kestrel:BasePath"]?.TrimEnd('/') + "/login?returnUrl=" + returnUrl);
                        }
                        
                        return Task.CompletedTask;
                    },
                    
                    OnSigningIn = async ctx =>
                    {
                        // A principal that is already authenticated and carries a RolesAssigned
                        // claim is signed in as is, without running the evaluator again.
                        if (ctx.Principal?.Identity?.IsAuthenticated ?? false)
                        {
                            if (ctx.Principal.HasClaim(y => y.Type == "RolesAssigned"))
                            {
                                return;
                            }
                        }

                        if (ctx.Principal == null)
                        {
                            return;
                        }

                        // Only the Daldevel callback also reloads licenses and caches the
                        // identity, and that step runs after evaluation so it gets the evaluated
                        // principal.
                        if (ctx.Request.Path.Equals(DaldevelAuthenticationMethod.CallbackPath))
                        {
                            var evaluator = ctx.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();
                            ctx.Principal = await evaluator.EvaluateAsync(ctx.Principal, ctx.HttpContext, false, null);
                            var method = ctx.HttpContext.RequestServices.GetRequiredService<IDaldevelAuthenticationMethod>();
                            await method.ReloadLicensesAndCacheIdentityAsync(ctx.Principal, ctx.HttpContext, ctx.Properties);
                        }
                        else
                        {
                            var evaluator = ctx.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();
                            ctx.Principal = await evaluator.EvaluateAsync(ctx.Principal, ctx.HttpContext, false, null);
                        }
                    }
                };

                // The base path is folded into the cookie name so separate instances on one host
                // keep separate cookies: "/psu" gives ".psu.AspNetCore.Identity.Application".
                if (configuration["Kestrel:BasePath"].IsNotNullOrEmpty())
                {
                    x.Cookie.Name = configuration["Kestrel:BasePath"].Replace('/', '.') + ".AspNetCore.Identity.Application";
                }

                if (configuration["Kestrel:CookiePrefix"].IsNotNullOrEmpty()) { 

                    if (x.Cookie.Name.IsNullOrEmpty())
                    {
                        x.Cookie.Name = ".AspNetCore.Identity.Application";
                    }

                    // The prefix goes in front of whatever name was chosen above, e.g. prefix "x"
                    // with base path "/psu" gives "x.psu.AspNetCore.Identity.Application".
                    x.Cookie.Name = configuration["Kestrel:CookiePrefix"] + x.Cookie.Name;
                }
            });


        foreach (var method in authenticationMethods)
        {
            // Plugin schemes are added after the built-in PSU, JWT and cookie schemes and before
            // Deny.
            method.AddAuthentication(authBuilder, configuration);
        }

        authBuilder.AddScheme<DenyAuthSchemeOptions, DenyAuthHandler>("Deny", options => {});

        // Enabled only when the setting parses as a boolean and is true; a missing or malformed
        // value leaves certificate authentication off.
        if (bool.TryParse(configuration["Authentication:ClientCertificate:Enabled"], out var clientCertificateAuthentication) && clientCertificateAuthentication)
        {
            var builder = authBuilder.AddCertificate(options => {

                // If the value does not parse as a CertificateTypes name, the handler keeps its
                // default allowed types.
                if (Enum.TryParse<CertificateTypes>(configuration["Authentication:ClientCertificate:CertificateTypes"], out var createType))
                {
                    options.AllowedCertificateTypes = createType;
                }

                options.Events = new CertificateAuthenticationEvents
                {
                    OnCertificateValidated = async ctx =>
                    {
                        // A certificate that produced no principal is passed through unchanged
                        // instead of being evaluated.
                        if (ctx.Principal == null)
                        {
                            return;
                        }

                        var evaluator = ctx.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();
                        ctx.Principal = await evaluator.EvaluateAsync(ctx.Principal, ctx.HttpContext, false, null);
                    }
                };
            })
            .AddCertificateCache();
        }

        services.AddTransient<IClaimsTransformation, ClaimsTransformation>();

        // Disable windows auth on azure/iis
        bool testIIS = Environment.GetEnvironmentVariable("APP_POOL_ID") != null 
            || Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") != null;

        bool isAzure = Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME") != null;
        bool isNoWindows = Environment.GetEnvironmentVariable("PSU_DISABLE_WIN_AUTH") != null;

        // Negotiate is registered only when none of the IIS, Azure or opt-out environment
        // variables are set and DisableWindowsAuth is not exactly "true".
        if (!testIIS && !isAzure && !isNoWindows && configuration["DisableWindowsAuth"] != "true")
        {
            authBuilder.AddNegotiate();        
        }

        services.AddJwtBearerQueryStringAuthentication(options =>
        {
            // Lets clients send a bearer token as the app_token query parameter, in addition to
            // the hub access_token and header paths handled above.
            options.QueryStringParameterName = "app_token";
        });

        return services;
    }
}
