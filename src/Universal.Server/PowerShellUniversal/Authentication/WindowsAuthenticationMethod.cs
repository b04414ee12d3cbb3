/*
 * Turns Windows (Negotiate) sign-in on or off at runtime, based on the enabled Windows
 * authentication method stored in the database. When the process appears to be hosted in IIS, it
 * only records whether Windows sign-in is enabled and registers no handler. Otherwise it records
 * the state under "Negotiate" and, if enabled, builds Negotiate options with event handlers. It
 * then applies the stored Configure delegate and library post-configuration, and swaps the options
 * into the options monitor cache before adding the scheme. Failed sign-ins are sent to the
 * login-error page with a cached message id.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Authentication
{
    public class WindowsAuthenticationMethod : IAuthenticationMethod, IFeature
    {
        public void Configure(IServiceProvider serviceProvider, IAuthenticationSchemeProvider authenticationSchemeProvider)
        {
            using var scope = serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            // Only an enabled Windows entry counts; a disabled row is treated the same as no row.
            var windows = database.GetTable<AuthenticationMethod>().FirstOrDefault(m => m.Type == AuthenticationMethodType.Windows && !m.Disabled);

            if (windows is null)
            {
                // Placeholder so later steps see a disabled method instead of null.
                windows = new AuthenticationMethod
                {
                    Disabled = true
                };
            }

            // Check if Universal is running on IIS
            var isOnIIS = Environment.GetEnvironmentVariable("APP_POOL_ID") != null 
                        || Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") != null;

            // In IIS, Windows authentication is left to the host, so no Negotiate handler is added
            // here.
            if (isOnIIS)
            {
                var cache = scope.ServiceProvider.GetRequiredService<IAuthMethodCache>();
                cache.CacheAuthMethodState("Windows", !windows.Disabled);
                return;
            }
            
            SetupNegotiate(windows, scope, authenticationSchemeProvider);
        }

        void SetupNegotiate(AuthenticationMethod windows, IServiceScope scope, IAuthenticationSchemeProvider authenticationSchemeProvider)
        {
            var authMethodCache = scope.ServiceProvider.GetRequiredService<IAuthMethodCache>();
            // State is cached before the disabled check, so a disabled method is recorded as
            // false.
            authMethodCache.CacheAuthMethodState("Negotiate", !windows.Disabled);
            
            // If windows auth is disabled, return.
            if (windows.Disabled)
                return;

            var monitorCache = scope.ServiceProvider.GetRequiredService<IOptionsMonitorCache<NegotiateOptions>>();
            var postConfigure = scope.ServiceProvider.GetRequiredService<PostConfigureNegotiateOptions>();

            var options = new NegotiateOptions
            {
                Events = new NegotiateEvents
                {
                    OnAuthenticated = async (context) =>
                    {
                        var computerService = context.HttpContext.RequestServices.GetRequiredService<IComputerService>();

                        // When the computer service is offline, the principal from Negotiate is
                        // kept without claim evaluation.
                        if (!computerService.IsOnline)
                            return;

                        var claimsEvaluator = context.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();

                        context.Principal = await claimsEvaluator.EvaluateAsync(context.Principal, context.HttpContext);
                    },
                    OnAuthenticationFailed = async (context) =>
                    {
                        var configuration = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
                        var basePath = configuration["Kestrel:BasePath"];

                        // A failure on the Windows sign-in endpoint is answered with a fresh
                        // Negotiate challenge, so the browser can retry its credentials.
                        if (WindowsAuthenticationUtilities.IsWindowsSignInRequest(context.Request, basePath))
                        {
                            await context.HttpContext.ChallengeAsync("Negotiate").ConfigureAwait(false);
                            context.HandleResponse();
                            return;
                        }

                        // Login, login-error and form sign-in paths skip the handler so those
                        // pages stay reachable after a failure.
                        if (WindowsAuthenticationUtilities.IsRecoveryRequest(context.Request, basePath))
                        {
                            context.SkipHandler();
                            return;
                        }

                        var errorId = Guid.NewGuid();

                        // Cache error message for error page
                        var cache = context.HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>();
                        // The message is cached under the GUID for 30 minutes, and only the id
                        // travels in the redirect URL.
                        cache.Set(
                            errorId.ToString(),
                            context.Exception.Message,
                            TimeSpan.FromMinutes(30));

                        // For example, basePath "/a/b" and prefix "x." give the cookie name
                        // "x.a.b.windows-auth".
                        var cookieName = WindowsAuthenticationUtilities.GetCookieName(basePath, configuration["Kestrel:CookiePrefix"]);

                        // Delete cookies
                        context.Response.Cookies.Delete(cookieName, new Microsoft.AspNetCore.Http.CookieOptions
                        {
                            Path = string.IsNullOrEmpty(basePath) ? "/" : basePath
                        });

                        // A basePath of "/app/" gives "/app/login-error?..."; a null basePath
                        // gives "/login-error?...".
                        context.Response.Redirect($"{basePath?.TrimEnd('/')}/login-error?error_id={errorId}&method=windows");
                        context.HandleResponse();
                    }
                }
            };

            windows.Configure?.Invoke(options);
            // The options are built by hand, so the Negotiate library's post-configure step is run
            // directly to fill in its defaults.
            postConfigure.PostConfigure("Negotiate", options);

            // TryAdd does not overwrite, so any earlier options are removed first; this makes a
            // repeated Configure call take effect.
            monitorCache.TryRemove("Negotiate");
            monitorCache.TryAdd("Negotiate", options);
            // TryAddScheme does nothing if "Negotiate" already exists, so the handler is
            // registered once while its options can still be replaced.
            authenticationSchemeProvider.TryAddScheme(new AuthenticationScheme("Negotiate", "Negotiate", typeof(NegotiateHandler)));
        }

        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton<PostConfigureNegotiateOptions>();
        }

        /// <summary>
        /// Adds nothing; the Negotiate scheme is registered at runtime by Configure.
        /// </summary>
        public void AddAuthentication(Microsoft.AspNetCore.Authentication.AuthenticationBuilder builder, IConfiguration configuration)
        {
            
        }

        public string SchemeName { get; } = "Negotiate";
        public bool DynamicConfiguration { get; } = true;
    }
}
