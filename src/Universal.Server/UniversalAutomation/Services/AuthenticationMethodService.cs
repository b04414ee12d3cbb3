using Microsoft.AspNetCore.Authentication;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Platform;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services;

/// <summary>
/// Registered as a singleton, so each operation opens its own scope to resolve the database and
/// serializer rather than holding them.
/// </summary>
[Service(typeof(IModelService<AuthenticationMethod>), ServiceLifetime.Singleton, false)]
public class AuthenticationMethodService : IModelService<AuthenticationMethod>
{
    private readonly IServiceProvider _serviceProvider;
    
    public AuthenticationMethodService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task<AuthenticationMethod> CreateAsync(ModelOperationContext<AuthenticationMethod> context)
    {
        using var scope = _serviceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var serializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer>();
        var item = context.Item;

        SetDefaults(item);

        // Only one method per type is kept: an existing method of the same type is deleted before
        // the new one is inserted.
        var existing = database.GetTable<AuthenticationMethod>().FirstOrDefault(m => m.Type == context.Item.Type);

        if (existing is not null)
        {
            await database.GetTable<AuthenticationMethod>().DeleteAsync(existing);
        }

        item = await database.GetTable<AuthenticationMethod>().InsertAsync(item);

        if (context.Serialize)
        {
            await serializer.SerializeToFileAsync<AuthenticationMethod>();
        }

        // Schemes are rebuilt after every change so sign-in reflects the stored methods without a
        // restart.
        await ConfigAuthScheme();

        return item;
    }

    public async Task DeleteAsync(ModelOperationContext<AuthenticationMethod> context)
    {
        using var scope = _serviceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var serializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer>();

        var item = context.Item;
        await database.GetTable<AuthenticationMethod>().DeleteAsync(item);

        if (context.Serialize)
        {
            await serializer.SerializeToFileAsync<AuthenticationMethod>();
        }

        await ConfigAuthScheme();
    }

    public async Task<AuthenticationMethod> UpdateAsync(ModelOperationContext<AuthenticationMethod> context)
    {
        using var scope = _serviceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var serializer = scope.ServiceProvider.GetRequiredService<IPowerShellSerializer>();

        var item = context.Item;

        SetDefaults(item);

        // Here the schemes are reconfigured before serializing, the reverse of create and delete.
        await database.GetTable<AuthenticationMethod>().UpdateAsync(item);

        await ConfigAuthScheme();

        if (context.Serialize)
        {
            await serializer.SerializeToFileAsync<AuthenticationMethod>();
        }

        return item;
    }

    public async Task<AuthenticationMethod> Get(LongRequest id)
    {
        using var scope = _serviceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

        await Task.CompletedTask;
        return database.GetTable<AuthenticationMethod>().Where(m => m.Id == id.Value).FirstOrDefault();
    }

    public async Task<IEnumerable<AuthenticationMethod>> GetAll()
    {
        using var scope = _serviceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

        await Task.CompletedTask;
        return database.GetTable<AuthenticationMethod>().ToArray();
    }

    /// <summary>
    /// An Azure AD method saved with an empty client secret inherits the stored one, so edits need
    /// not resend the secret.
    /// </summary>
    private void SetDefaults(AuthenticationMethod item)
    {
        using (var scope = _serviceProvider.CreateScope())
        {
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

            // If this is Azure AD and no client secret is set
            if (item.Type == AuthenticationMethodType.OpenIDConnect && string.IsNullOrEmpty(item.ClientSecret))
            {
                // Use the existing client secret
                var existing = database.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.OpenIDConnect).FirstOrDefault();

                if (existing is not null)
                {
                    item.ClientSecret = existing.ClientSecret;
                }
            }

            // If this is Azure AD, and this is using an implicit grant
            if (item.Type == AuthenticationMethodType.OpenIDConnect)
            {
                // We do not want to save the token. We will just use the existing $User or access token
                if (item.ResponseType?.Contains("code") == true)
                {
                    item.SaveTokens = false;
                }
            }
        }
    }

    private Task ConfigAuthScheme()
    {
        using (var scope = _serviceProvider.CreateScope())
        {
            var schemesProvider = scope.ServiceProvider.GetRequiredService<IAuthenticationSchemeProvider>();
            var plugins = scope.ServiceProvider.GetRequiredService<IPluginService>();

            // "Deny" is added for the length of reconfiguration and removed at the end, so
            // requests arriving meanwhile have a handler while other schemes are being removed and
            // re-added.
            schemesProvider.TryAddScheme(new AuthenticationScheme("Deny", "Deny", typeof(DenyAuthHandler)));
            // Negotiate is removed unconditionally; a method plugin must add it back in Configure
            // if it is wanted.
            schemesProvider.RemoveScheme("Negotiate");

            var methods = plugins.GetFeatures<IAuthenticationMethod>();

            // Only dynamically configured schemes are removed first, so their Configure calls can
            // re-add them without a duplicate name.
            foreach (var appliedSchema in methods.Where(m => m.DynamicConfiguration))
            {
                schemesProvider.RemoveScheme(appliedSchema.SchemeName);
            }

            foreach (var method in methods)
            {
                // One failing method is logged and reported as a notification, and the remaining
                // methods are still configured.
                try
                {
                    method.Configure(_serviceProvider, schemesProvider);
                }
                catch (Exception ex)
                {
                    var notificationService = _serviceProvider.GetRequiredService<INotificationService>();
                    var logger = _serviceProvider.GetRequiredService<ILogger<AuthenticationMethod>>();
                    logger.LogError(ex, "Error configuring authentication method {SchemeName}", method.SchemeName);

                    notificationService.SendNotification(new Notification()
                    {
                        Title = "Error Configuring Authentication Method",
                        Description = $"An error occurred while configuring the {method.SchemeName} authentication method. {ex.Message}",
                        StackTrace = ex.StackTrace,
                        Level = NotificationLevel.Error,
                        CreatedTime = DateTime.UtcNow,
                    });
                }
            }

            schemesProvider.RemoveScheme("Deny");
            return Task.CompletedTask;
        }
    }
}

/* Older copy of the AuthenticationMethodsConfigurationScript in AuthenticationMethodsConfigurationScript.cs, which is the one built.
public class AuthenticationMethodsConfigurationScript : ConfigurationScript<AuthenticationMethod>
{
    /// <summary>
    /// The default form script returns a failed result for every credential until it is edited.
    /// </summary>
    const string defaultFormAuth = @"param(
    [PSCredential]$Credential
)

#
#   You can call whatever cmdlets you like to conduct authentication here.
#   Just make sure to return the $Result with the Success property set to $true
#

New-PSUAuthenticationResult -ErrorMessage 'Bad username or password'
        ";
    public AuthenticationMethodsConfigurationScript(IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<AuthenticationMethod>> logger, IServiceProvider serviceProvider) : base(configurationService, database, gitService, logger, serviceProvider)
    {
    }

    public override string FileName => "authentication.ps1";

    protected override async Task<bool> OnReadBeforeUpdateAsync(AuthenticationMethod item, AuthenticationMethod existingItem)
    {
        await Task.CompletedTask;
        // Methods whose source is appsettings.json are left unchanged when the script is read.
        return existingItem.Source != "appsettings.json";
    }

    protected override async Task<bool> OnReadBeforeDeleteAsync(AuthenticationMethod item)
    {
        await Task.CompletedTask;
        // The same rule keeps methods from appsettings.json from being deleted by the script.
        return item.Source != "appsettings.json";
    }

    protected override IEnumerable<AuthenticationMethod> GetDefaultItems()
    {
        yield return new AuthenticationMethod
        {
            Disabled = false,
            Settings = defaultFormAuth,
            Type = AuthenticationMethodType.Form,
        };
    }

    protected override async Task OnReadFailed()
    {
        using var scope = ServiceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

        // The default form method is inserted only when the table is empty, so a failed read never
        // duplicates it or overwrites existing methods.
        if (!database.AuthenticationMethods.Exists())
        {
            var defaultItem = GetDefaultItems().First();
            database.Insert(defaultItem);
        }

        await OnReadAfterAllAsync(true);
    }

    protected override IEnumerable<AuthenticationMethod> GetExistingItems()
    {
        return Database.AuthenticationMethods.ToArray();
    }
}
*/
