/*
 * Routes the service's secret operations to a vault provider chosen by vault name. Names are
 * normalised with VaultNames.Resolve, and GetVaultProviders yields fresh database, Credential
 * Manager, Azure Key Vault and SecretManagement providers in that order; the first whose CanHandle
 * accepts the name wins. ImportSecrets and GetVaults instead concatenate results from every
 * provider. SecretManagement work goes through UseSecretManagementPowerShell and UnlockVault,
 * while encryption always goes to the database provider.
 */
using System;
using System.Collections.Generic;
using PowerShellUniversal.Services;
using Microsoft.Extensions.Logging;
using System.Management.Automation;
using UniversalAutomation;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Authorization;

namespace PowerShellUniversal.Secrets;

[Service(typeof(ISecretManagerService), ServiceLifetime.Transient)]
[Service(typeof(IPublicSecretManagerService), ServiceLifetime.Transient, true)]
public partial class SecretManagerService : ISecretManagerService, IPublicSecretManagerService
{
    private IConfigurationService _configurationService;
    private IDatabase _database;
    private IConfiguration _configuration;
    private readonly ILogger? _logger;
    /// <summary>
    /// Holds the injected runspaces or, by default, the static SharedRunspaces that every instance
    /// built without one shares.
    /// </summary>
    private readonly SecretManagementRunspaces _runspaces;
    /// <summary>
    /// Always true after construction: injected runspaces skip registration, and the registration
    /// method returns true whether or not this call attached the handlers.
    /// </summary>
    private readonly bool _cleanupRegistered;
    private readonly ISecretVault[] _defaultSecretManagementVaults;
    private static int _cleanupRegistrationState;
    /// <summary>
    /// The first factory builds a runspace for the requested mode and falls back to in-process. The
    /// second always requests an out-of-process runspace and throws if that fails.
    /// </summary>
    private static readonly SecretManagementRunspaces SharedRunspaces = new(
        useOutOfProcess => CreateSecretManagementRunspace(useOutOfProcess),
        () => GetRunspace(useOutOfProcess: true));

    public SecretManagerService(
        ILogger<SecretManagerService> logger,
        IConfigurationService configurationService,
        IDatabase database,
        IConfiguration configuration,
        IHostApplicationLifetime? applicationLifetime = null,
        SecretManagementRunspaces? runspaces = null)
    {
        _configurationService = configurationService;
        _database = database;
        _configuration = configuration;
        _logger = logger;
        _runspaces = runspaces ?? SharedRunspaces;
        _cleanupRegistered = runspaces is not null || RegisterSecretManagementRunspaceCleanup(applicationLifetime);
        // SecretStoreVault is the only SecretManagement vault this service registers, configures
        // and unlocks.
        _defaultSecretManagementVaults = [new SecretStoreVault()];
    }

    [Authorize(Roles = "System")]
    public bool SecretExists(string vaultName, string name)
    {
        if (vaultName is null || name is null)
            return false;

        var resolvedVaultName = ResolveVaultName(vaultName);
        // `is true` maps both a missing provider and a false answer to false.
        return GetVaultProvider(resolvedVaultName)?.SecretExists(resolvedVaultName, name) is true;
    }

    [Authorize(Roles = "System")]
    public T? GetSecret<T>(string vault, string name, IDatabaseTransaction? tx = null)
    {
        if (vault is null || name is null)
            return default;

        var resolvedVaultName = ResolveVaultName(vault);
        var provider = GetVaultProvider(resolvedVaultName);
        return provider is null ? default : provider.GetSecret<T>(resolvedVaultName, name, tx);
    }

    [Permission("platform.variables", "update")]
    public async ValueTask<List<Variable>> ImportSecrets()
    {
        // Completes synchronously; the await only satisfies the async signature.
        await System.Threading.Tasks.Task.CompletedTask;

        var result = new List<Variable>();
        // Results are concatenated in provider order, with no de-duplication across providers.
        result.AddRange(GetVaultProviders().SelectMany(provider => provider.ImportSecrets()));
        return result;
    }

    [Authorize(Roles = "System")]
    public IEnumerable<Vault> GetVaults()
    {
        // Every vault except AzureKeyVault ones gets a negative Id: -1, -2, and so on, while
        // AzureKeyVault vaults keep their own Id. For vaults A, B, an AzureKeyVault vault, then C,
        // the Ids become -1, -2, unchanged, -3. The counter restarts at -1 on each enumeration.
        var index = -1L;

        foreach (var vault in GetVaultProviders().SelectMany(provider => provider.GetVaults()))
        {
            if (!string.Equals(vault.Type, "AzureKeyVault", StringComparison.OrdinalIgnoreCase))
            {
                vault.Id = index--;
            }

            yield return vault;
        }
    }

    [Authorize(Roles = "System")]
    public bool SetSecret(string name, PSCredential value, string vault, IDatabaseTransaction? tx = null)
    {
        if (name is null)
            return false;

        return SetSecretImpl(name, value, vault, tx);
    }

    [Authorize(Roles = "System")]
    public bool SetSecret(string name, string value, string vault, IDatabaseTransaction? tx = null)
    {
        return SetSecretImpl(name, value, vault, tx);
    }

    private bool SetSecretImpl(string name, object? value, string vault, IDatabaseTransaction? tx = null)
    {
        if (name is null)
            return false;

        var resolvedVaultName = ResolveVaultName(vault);
        return GetVaultProvider(resolvedVaultName)?.SetSecret(resolvedVaultName, name, value, tx) is true;
    }

    /// <summary>
    /// Unlock statements are queued only for a default vault whose name matches case-insensitively;
    /// any other name adds nothing to the pipeline.
    /// </summary>
    private void UnlockVault(string vaultName, PowerShell powerShell)
    {
        var vault = _defaultSecretManagementVaults.FirstOrDefault(m => m.Name.Equals(vaultName, StringComparison.OrdinalIgnoreCase));
        vault?.Unlock(powerShell, _configurationService);
    }

    // crypto functions
    [Authorize(Roles = "System")]
    public string EncryptString(string plainText)
    {
        // Both crypto methods use a fresh database provider, independent of any vault name.
        return GetDatabaseVaultProvider().EncryptString(plainText);
    }

    [Authorize(Roles = "System")]
    public string DecryptString(string cipherText)
    {
        return GetDatabaseVaultProvider().DecryptString(cipherText);
    }

    [Authorize(Roles = "System")]
    public void DeleteSecret(string vault, string name)
    {
        if (vault is null || name is null)
            return;

        var resolvedVaultName = ResolveVaultName(vault);
        GetVaultProvider(resolvedVaultName)?.DeleteSecret(resolvedVaultName, name);
    }

    private static string ResolveVaultName(string vaultName)
    {
        return VaultNames.Resolve(vaultName);
    }

    private IEnumerable<ISecretVaultProvider> GetVaultProviders()
    {
        // Order matters because GetVaultProvider takes the first match. Since this is a lazy
        // iterator, providers after the match are never constructed.
        yield return GetDatabaseVaultProvider();
        yield return new CredManVault();
        yield return GetAzureKeyVaultProvider();
        yield return GetSecretManagementVaultProvider();
    }

    private ISecretVaultProvider? GetVaultProvider(string vaultName)
    {
        return GetVaultProviders().FirstOrDefault(provider => provider.CanHandle(vaultName));
    }

    private DatabaseSecretVaultProvider GetDatabaseVaultProvider()
    {
        return new DatabaseSecretVaultProvider(_database, _configurationService, _configuration, _logger);
    }

    private AzureKeyVaultSecretVaultProvider GetAzureKeyVaultProvider()
    {
        // The Azure provider reads its own secrets as strings from the "Database" vault, building
        // a new database provider for each lookup.
        return new AzureKeyVaultSecretVaultProvider(
            _database,
            secretName => GetDatabaseVaultProvider().GetSecret<string>("Database", secretName),
            _logger);
    }

    private SecretManagementVaultProvider GetSecretManagementVaultProvider()
    {
        // UseSecretManagementPowerShell binds to the provider's delegate type with TResult
        // inferred as object?.
        return new SecretManagementVaultProvider(
            _defaultSecretManagementVaults,
            UseSecretManagementPowerShell,
            UnlockVault,
            _logger);
    }
}
