/*
 * Exposes the database vault registrations whose Type is "AzureKeyVault" as secret vaults, using
 * the Azure SDK SecretClient. Each public call reloads the registrations from the database and
 * picks the one whose name matches, ignoring case. It then builds a new SecretClient with a
 * credential chosen from that registration's authentication type and calls the service. SetSecret
 * stores values as PowerShell CLIXML and puts the .NET type name in the secret's content type;
 * reads go back through SecretValueSerializer. Errors while building a client or calling the
 * service are logged and become false, default or skipped results, and a 404 counts as "absent"
 * without logging.
 */
using System.Management.Automation;
using System.Security.Cryptography;
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Secrets;

internal sealed class AzureKeyVaultSecretVaultProvider : ISecretVaultProvider
{
    private const string ProviderName = "Azure Key Vault";

    private readonly IDatabase _database;
    /// <summary>
    /// Resolves a client secret variable name to its value. It is called only for ClientSecret
    /// authentication, once each time a client is built.
    /// </summary>
    private readonly Func<string, string> _getClientSecret;
    /// <summary>
    /// Optional; every log call is null-conditional, so a null logger only silences the error
    /// reports.
    /// </summary>
    private readonly ILogger? _logger;

    public AzureKeyVaultSecretVaultProvider(IDatabase database, Func<string, string> getClientSecret, ILogger? logger)
    {
        _database = database;
        _getClientSecret = getClientSecret;
        _logger = logger;
    }

    /// <summary>
    /// There is no platform or connectivity check here; a registration that cannot be reached only
    /// shows up as a logged failure when an operation runs.
    /// </summary>
    public bool Supported => true;

    public bool CanHandle(string vaultName)
    {
        if (string.IsNullOrWhiteSpace(vaultName))
        {
            return false;
        }

        // Null or whitespace names are rejected before the database is queried.
        return GetAzureKeyVaultRegistrations().Any(vault => vault.Name.Equals(vaultName, StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerable<Vault> GetVaults()
    {
        return GetAzureKeyVaultRegistrations().Select(vault =>
        {
            // ModuleName is set on the result of Copy rather than on the row returned by the
            // table, and the display name is put in its place.
            var copy = vault.Copy();
            copy.ModuleName = ProviderName;
            return copy;
        }).ToArray();
    }

    public IEnumerable<Variable> ImportSecrets()
    {
        var variables = new List<Variable>();

        foreach (var vaultRegistration in GetAzureKeyVaultRegistrations())
        {
            try
            {
                var client = CreateSecretClient(vaultRegistration);
                // Only secret properties are listed here, not values, so no secret content is
                // fetched during import. ContentType holds the type name written by SetSecret;
                // when it is blank the type falls back to System.String.
                variables.AddRange(client.GetPropertiesOfSecrets().Select(secret => new Variable
                {
                    Name = secret.Name,
                    Vault = vaultRegistration.Name,
                    Secret = true,
                    Type = string.IsNullOrWhiteSpace(secret.ContentType) ? typeof(string).FullName : secret.ContentType
                }));
            }
            catch (Exception ex)
            {
                // The failure is caught per registration, so one unreachable vault does not stop
                // the import of the others.
                _logger?.LogError(ex, "Failed to import secrets from Azure Key Vault registration {VaultName}.", vaultRegistration.Name);
            }
        }

        return variables;
    }

    public bool SecretExists(string vaultName, string name)
    {
        var vaultRegistration = GetAzureKeyVaultRegistration(vaultName);
        if (vaultRegistration == null)
        {
            return false;
        }

        try
        {
            var client = CreateSecretClient(vaultRegistration);
            // Existence is tested by fetching the whole secret. A 404 means absent; any other
            // error is logged and also reported as false.
            client.GetSecret(name);
            return true;
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to read Azure Key Vault secret {SecretName} from {VaultName}.", name, vaultName);
            return false;
        }
    }

    public T? GetSecret<T>(string vaultName, string name, IDatabaseTransaction? tx = null)
    {
        var vaultRegistration = GetAzureKeyVaultRegistration(vaultName);
        if (vaultRegistration == null)
        {
            return default;
        }

        try
        {
            var client = CreateSecretClient(vaultRegistration);
            // The outer Value is the KeyVaultSecret and the inner Value is its string content,
            // which SetSecret writes as CLIXML.
            return SecretValueSerializer.Deserialize<T>(client.GetSecret(name).Value.Value);
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            return default;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to read Azure Key Vault secret {SecretName} from {VaultName}.", name, vaultName);
            return default;
        }
    }

    public bool SetSecret(string vaultName, string name, object? value, IDatabaseTransaction? tx = null)
    {
        var vaultRegistration = GetAzureKeyVaultRegistration(vaultName);
        if (vaultRegistration == null)
        {
            return false;
        }

        try
        {
            // The type name goes into ContentType so ImportSecrets can report it later. For
            // example, a PSCredential value is stored with ContentType
            // "System.Management.Automation.PSCredential", while a null value is stored as a
            // serialized empty string typed System.String.
            var typeName = value == null ? typeof(string).FullName : value.GetType().FullName;
            var serialized = PSSerializer.Serialize(value == null ? string.Empty : SecretValueSerializer.Normalize(value));
            var secret = new KeyVaultSecret(name, serialized)
            {
                Properties =
                {
                    ContentType = typeName
                }
            };

            var client = CreateSecretClient(vaultRegistration);
            // Setting a secret that already exists in Key Vault adds a new version of it instead
            // of failing.
            client.SetSecret(secret);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to set Azure Key Vault secret {SecretName} in {VaultName}.", name, vaultName);
            return false;
        }
    }

    public void DeleteSecret(string vaultName, string name)
    {
        var vaultRegistration = GetAzureKeyVaultRegistration(vaultName);
        if (vaultRegistration == null)
        {
            return;
        }

        try
        {
            var client = CreateSecretClient(vaultRegistration);
            // This starts the service's long-running delete and does not wait for it, so the
            // method returns once the request is accepted.
            client.StartDeleteSecret(name);
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // Ignore secrets that do not exist in the remote vault.
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete Azure Key Vault secret {SecretName} from {VaultName}.", name, vaultName);
        }
    }

    private SecretClient CreateSecretClient(Vault vault)
    {
        // A missing URI throws here; every public caller catches it and logs it.
        if (string.IsNullOrWhiteSpace(vault.VaultUri))
        {
            throw new InvalidOperationException($"Azure Key Vault registration '{vault.Name}' does not have a vault URI.");
        }

        return new SecretClient(new Uri(vault.VaultUri!), CreateCredential(vault));
    }

    private TokenCredential CreateCredential(Vault vault)
    {
        // Default uses the SDK's credential chain. ManagedIdentity uses a user-assigned identity
        // only when a client ID is set, and the system identity otherwise. Any other enum value
        // throws.
        return vault.AuthenticationType switch
        {
            VaultAuthenticationType.Default => new DefaultAzureCredential(),
            VaultAuthenticationType.ManagedIdentity => string.IsNullOrWhiteSpace(vault.ManagedIdentityClientId)
                ? new ManagedIdentityCredential()
                : new ManagedIdentityCredential(vault.ManagedIdentityClientId),
            VaultAuthenticationType.ClientSecret => CreateClientSecretCredential(vault),
            _ => throw new InvalidOperationException($"Unsupported Azure Key Vault authentication type '{vault.AuthenticationType}'.")
        };
    }

    private ClientSecretCredential CreateClientSecretCredential(Vault vault)
    {
        // All three settings are required before the secret variable is even looked up.
        if (string.IsNullOrWhiteSpace(vault.TenantId) || string.IsNullOrWhiteSpace(vault.ClientId) || string.IsNullOrWhiteSpace(vault.ClientSecretVariable))
        {
            throw new InvalidOperationException($"Azure Key Vault registration '{vault.Name}' is missing client secret authentication settings.");
        }

        // The secret is resolved each time a client is built, so a changed variable value takes
        // effect on the next call.
        var clientSecret = _getClientSecret(vault.ClientSecretVariable!);
        if (string.IsNullOrWhiteSpace(clientSecret))
        {
            throw new InvalidOperationException($"Client secret variable '{vault.ClientSecretVariable}' was not found.");
        }

        return new ClientSecretCredential(vault.TenantId, vault.ClientId, clientSecret);
    }

    private Vault? GetAzureKeyVaultRegistration(string vaultName)
    {
        // If two registrations share a name, apart from case, the first one returned by the table
        // wins.
        return GetAzureKeyVaultRegistrations().FirstOrDefault(vault => vault.Name.Equals(vaultName, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerable<Vault> GetAzureKeyVaultRegistrations()
    {
        // The whole Vault table is read on every call, and rows with a null Type are skipped.
        return _database.GetTable<Vault>()
            .Get()
            .Where(vault => vault.Type != null && vault.Type.Equals("AzureKeyVault", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }
}
