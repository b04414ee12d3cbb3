/*
 * Keeps the authentication.ps1 configuration in step with the database and rebuilds the server's
 * authentication schemes from it. Writes fill a blank OpenID Connect client secret and adjust
 * token saving, and methods whose Source is appsettings.json are reported as not updatable or
 * deletable. After a read, default methods may be inserted, then ConfigAuthScheme swaps the
 * Negotiate and plugin schemes. A Deny scheme is registered at the start of that rebuild and
 * removed in a finally block, so it is present only while the rebuild runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services;

public class AuthenticationMethodsConfigurationScript :
    ConfigurationScript<AuthenticationMethod>
{
    public AuthenticationMethodsConfigurationScript(IConfigurationService configurationService,
        IDatabase database, ILogger<ConfigurationScript<AuthenticationMethod>> logger,
        IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
    {
    }

    /// <inheritdoc />
    public override string FileName => "authentication.ps1";

    /// <summary>
    /// Only the stored item's Source is checked, so an incoming item cannot lift the
    /// appsettings.json restriction by changing its own Source.
    /// </summary>
    protected override async Task<bool> OnReadBeforeUpdateAsync(AuthenticationMethod item,
        AuthenticationMethod existingItem)
    {
        await Task.CompletedTask;
        return existingItem.Source != "appsettings.json";
    }

    protected override async Task<bool> OnReadBeforeDeleteAsync(AuthenticationMethod item)
    {
        await Task.CompletedTask;
        return item.Source != "appsettings.json";
    }

    protected override async Task OnWriteBeforeAsync(AuthenticationMethod item, Identity identity)
    {
        await Task.CompletedTask;
        // A blank secret takes the secret of the first stored OpenID Connect method, so submitting
        // a method without a secret keeps the one already saved; with none stored it stays blank.
        if (item.Type == AuthenticationMethodType.OpenIDConnect && string.IsNullOrEmpty(item.ClientSecret))
        {
            var existingItem = Database.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.OpenIDConnect).FirstOrDefault();
            if (existingItem != null)
            {
                item.ClientSecret = existingItem.ClientSecret;
            }
        }

        if (item.Type == AuthenticationMethodType.OpenIDConnect)
        {
            // The null-conditional test means a null ResponseType leaves SaveTokens untouched,
            // while "code" or "code id_token" both set it to false.
            if (item.ResponseType?.Contains("code") == true)
            {
                item.SaveTokens = false;
            }
        }
    }


    /// <summary>
    /// As an iterator, the scope is created on first enumeration and disposed when enumeration
    /// ends, including early stops such as First().
    /// </summary>
    protected override IEnumerable<AuthenticationMethod> GetDefaultItems()
    {
        using var scope = ServiceProvider.CreateScope();
        var configurationService = scope.ServiceProvider.GetRequiredService<IConfigurationService>();

        // Desktop mode yields only a ReverseProxy method; any other mode yields only a Form method
        // whose script returns a failed result until edited.
        var isDesktop = configurationService.GetSetting(ConfigurationSetting.Mode) == "Desktop";

        if (isDesktop)
        {
            yield return new AuthenticationMethod
            {
                Disabled = false,
                Type = AuthenticationMethodType.ReverseProxy
            };
            
            yield break;   
        }

        yield return new AuthenticationMethod()
        {
            Disabled = false,
            Settings =
                $"{defaultFormAuth}",
            Type = AuthenticationMethodType.Form
        };
    }

    private const string defaultFormAuth = "param(\r\n    [PSCredential]$Credential\r\n)\r\n\r\n#\r\n#   You can call whatever cmdlets you like to conduct authentication here.\r\n#   Just make sure to return the $Result with the Success property set to $true\r\n#\r\n\r\nNew-PSUAuthenticationResult -ErrorMessage 'Bad username or password'\r\n        ";

    protected override async Task OnReadFailed()
    {
        using var scope = ServiceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
        // The default is inserted only into an empty table, so a failed read never duplicates or
        // overwrites existing methods.
        if (!db.AuthenticationMethods.Exists())
        {
            var method = GetDefaultItems().First();
            db.Insert(method);
        }

        // InitialSync is set so the schemes are still rebuilt from whatever the table holds after
        // the read failure.
        await OnReadAfterAllAsync(new SyncContext { InitialSync = true });
    }

    protected Task ConfigAuthScheme()
    {
        using var scope = ServiceProvider.CreateScope();
        var schemeProvider = scope.ServiceProvider.GetRequiredService<IAuthenticationSchemeProvider>();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var configurationService = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
        var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();
        var proxy = scope.ServiceProvider.GetRequiredService<Universal.ISecurityProxy>();
        var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();

        var isDesktop = configurationService.GetSetting(ConfigurationSetting.Mode) == "Desktop";

        // Always add the Deny scheme
        schemeProvider.TryAddScheme(new AuthenticationScheme("Deny", "Deny", typeof(DenyAuthHandler)));
        // The Deny scheme is added and the proxy started before the desktop check, so desktop mode
        // gets both even though it skips the rest.
        proxy.StartAsync();

        if (isDesktop)
        {
            Logger.LogInformation("Ignoring authentication methods for desktop mode");
            return Task.CompletedTask;
        }
        
        

        var methods = database.AuthenticationMethods.Get();

        // Nuke it and rebuild it
        schemeProvider.RemoveScheme("Negotiate");

        var modules = pluginService.GetFeatures<IAuthenticationMethod>();
        foreach (var existingDynamic in modules.Where(m => m.DynamicConfiguration))
        {
            schemeProvider.RemoveScheme(existingDynamic.SchemeName);
        }

        var authMethod = methods.FirstOrDefault(m => m.Type == AuthenticationMethodType.Windows && !m.Disabled);
        // Either IIS variable being set counts as hosting under IIS, and then no Negotiate scheme
        // is added even with an enabled Windows method.
        var isIis = Environment.GetEnvironmentVariable("APP_POOL_ID") != null ||
                    Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") != null;
        if (authMethod != null && !isIis)
        {
            var cache = scope.ServiceProvider.GetRequiredService<IOptionsMonitorCache<NegotiateOptions>>();
            var post = scope.ServiceProvider.GetRequiredService<PostConfigureNegotiateOptions>();
            var negotiateOptions = new NegotiateOptions()
            {
                Events = new NegotiateEvents()
                {
                    OnAuthenticated = async context =>
                    {
                        var evaluator = context.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();
                        // The claims evaluator replaces the principal after each Negotiate login,
                        // so its claims come from that evaluation.
                        context.Principal = await evaluator.EvaluateAsync(context.Principal, context.HttpContext, true, null);
                    }
                }
            };

            // The method's own Configure hook runs before PostConfigure, and the cached options
            // are removed before adding because TryAdd leaves an existing entry unchanged.
            authMethod.Configure?.Invoke(negotiateOptions);
            post.PostConfigure("Negotiate", negotiateOptions);

            cache.TryRemove("Negotiate");
            cache.TryAdd("Negotiate", negotiateOptions);

            schemeProvider.TryAddScheme(new AuthenticationScheme("Negotiate", "Negotiate",
                typeof(NegotiateHandler)));
        }

        // Each enabled plugin configures its own scheme against the root ServiceProvider, not the
        // scope created above.
        foreach (var plugin in modules.Where(m => m.IsEnabled(ServiceProvider)))
        {
            plugin.Configure(ServiceProvider, schemeProvider);
        }

        return Task.CompletedTask;
    }

    protected override async Task OnReadAfterAllAsync(SyncContext syncContext)
    {
        try
        {
            // An empty repository file and table get the default form login, as roles.ps1 seeds
            // its default roles.
            if (ShouldCreateDefaultItems)
            {
                foreach (var item in GetDefaultItems())
                {
                    await Database.InsertAsync(item);
                }
            }

            await ConfigAuthScheme();
        }
        finally
        {
            // This should actually be the last thing we do
            using var scope = ServiceProvider.CreateScope();
            var schemeProvider = scope.ServiceProvider.GetRequiredService<IAuthenticationSchemeProvider>();
            // Running in finally removes Deny even when inserting defaults or configuring schemes
            // throws.
            schemeProvider.RemoveScheme("Deny");
        }
    }
    
    public override IEnumerable<AuthenticationMethod> GetExistingItems()
    {
        return Database.AuthenticationMethods.ToArray();
    }
}
