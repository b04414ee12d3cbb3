/*
 * Registers WS-Federation sign-in at runtime from the stored authentication method record rather
 * than at startup. Configure reads the first WS-Federation record, records its enabled state in
 * the auth-method cache, and stops if the record is disabled or missing. Otherwise it builds the
 * handler options, lets the record's own delegate adjust them, applies post-configuration,
 * replaces the cached options under the scheme name and adds the scheme. Successful tickets pass
 * through the claims evaluator; failures store the error message on this node's computer record
 * and redirect to the failed-login page.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.WsFederation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Services;
using System.Security.Claims;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public class WSFederationAuthenticationMethod : IAuthenticationMethod, IFeature
    {
        public string SchemeName => "WsFederation";
        public bool DynamicConfiguration => true;
        public bool SupportsAuthentication => true;

        /// <summary>
        /// Left empty; the scheme is added later in Configure, once the database record can be
        /// read.
        /// </summary>
        public void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration)
        {
            
        }

        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton<WsFederationPostConfigureOptions>();
        }

        public void Configure(IServiceProvider serviceProvider, IAuthenticationSchemeProvider authenticationSchemeProvider)
        {
            using var scope = serviceProvider.CreateScope();
            var optionsCache = scope.ServiceProvider.GetRequiredService<IOptionsMonitorCache<WsFederationOptions>>();
            var postConfig = scope.ServiceProvider.GetRequiredService<WsFederationPostConfigureOptions>();
            var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
            // Only the first matching record is used, whereas IsEnabled considers every
            // WS-Federation record.
            var method = db.Get<AuthenticationMethod>().FirstOrDefault(m => m.Type == AuthenticationMethodType.WSFederation);

            // A missing record is treated as disabled, so the cache still records the scheme as
            // off.
            if (method == null)
            {
                method = new AuthenticationMethod()
                {
                    Disabled = true
                };
            }

            var cache = scope.ServiceProvider.GetRequiredService<IAuthMethodCache>();
            cache.CacheAuthMethodState(SchemeName, !method.Disabled);

            if (method.Disabled)
            {
                return;
            }

            method.Wreply ??= method.Wtrealm;

            if (method.Wreply != null && !method.Wreply.EndsWithIgnoreCase(method.CallbackPath))
            {
                if (method.Wreply.EndsWithIgnoreCase("/"))
                {
                    method.Wreply = method.Wreply.TrimEnd('/');
                }

                if (method.CallbackPath != null && !method.CallbackPath.StartsWith('/'))
                {
                    method.CallbackPath = "/" + method.CallbackPath;
                }
                
                method.Wreply = method.Wreply + method.CallbackPath;
            }

            var options = new WsFederationOptions
            {
                SkipUnrecognizedRequests = true,
                Wreply = method.Wreply,
                Wtrealm = method.Wtrealm!,
                CallbackPath = method.CallbackPath,
                MetadataAddress = method.MetadataAddress,
                UseTokenLifetime = method.UseTokenLifetime,
                Events = new WsFederationEvents()
                {
                    OnTicketReceived = async ctx => 
                    {
                        var evaluator = ctx.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();
                        ctx.Principal = await evaluator.EvaluateAsync(ctx.Principal, ctx.HttpContext);
                    },
                    OnRemoteFailure = context =>
                    {
                        var database = context.HttpContext.RequestServices.GetRequiredService<IDatabase>();
                        var nodename = context.HttpContext.RequestServices.GetRequiredService<INodeNameService>();
                        // First throws if no computer record matches this node's name.
                        var machine = database.Computers.Get().Where(m => m.Name.EqualsIgnoreCase(nodename.GetNodeName())).First();

                        machine.LoginErrorMessage = context.Failure?.Message;
                        database.Update(machine);

                        context.Response.Redirect("/failed-login");
                        // HandleResponse stops the handler's default failure processing, so the
                        // redirect above is the response the browser receives.
                        context.HandleResponse();
                        return Task.CompletedTask;
                    }
                }
            };

            if (!string.IsNullOrEmpty(method.CorrelationCookieSameSite) && Enum.TryParse(method.CorrelationCookieSameSite, true, out SameSiteMode sameSite))
            {
                options.CorrelationCookie.SameSite = sameSite;
            }

            // The record's delegate runs before PostConfigure, so defaults are filled in after its
            // changes and do not overwrite them.
            method.Configure?.Invoke(options);

            postConfig.PostConfigure(SchemeName, options);

            // The cache entry is removed before adding so that reconfiguring replaces the options;
            // TryAdd alone leaves an existing entry in place.
            optionsCache.TryRemove(SchemeName);
            optionsCache.TryAdd(SchemeName, options);

            // TryAddScheme has no effect when the scheme name is already registered, so calling
            // Configure again only refreshes the cached options.
            authenticationSchemeProvider.TryAddScheme(new AuthenticationScheme(SchemeName, "WS-Federation", typeof(WsFederationHandler)));
        }

        public bool IsEnabled(IServiceProvider serviceProvider)
        {
            var database = serviceProvider.GetRequiredService<IDatabase>();
            // Returns true when any WS-Federation record is not disabled.
            return database.Get<AuthenticationMethod>().Where(m => m.Type == AuthenticationMethodType.WSFederation).Any(a => !a.Disabled);
        }

    }
}
