/*
 * Adapts PowerShell SecretManagement vaults to the ISecretVaultProvider contract. It queues
 * SecretManagement cmdlets on a PowerShell instance handed out by the injected usePowerShell
 * delegate and maps the output to Vault, Variable or typed secret values. Each per-secret
 * operation first calls unlockVault on the same instance, so the unlock statements run ahead of
 * the cmdlet in one Invoke. The delegate's string labels the operation for logging, and its bool
 * picks the validation runspace, which only SecretExists requests. Every public operation catches
 * exceptions, logs them and returns an empty or default result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Secrets;

internal sealed class SecretManagementVaultProvider(
    IEnumerable<ISecretVault> defaultVaults,
    Func<Func<PowerShell, object?>, string, bool, object?> usePowerShell,
    Action<string, PowerShell> unlockVault,
    ILogger? logger) : ISecretVaultProvider
{
    /// <summary>
    /// Materialised once so DefaultVaults and GetVaults see the same vaults even if the injected
    /// sequence is lazy.
    /// </summary>
    private readonly ISecretVault[] _defaultVaults = defaultVaults.ToArray();

    public bool Supported => true;

    public IEnumerable<ISecretVault> DefaultVaults => _defaultVaults;

    /// <summary>
    /// Accepts any non-blank resolved name except "Database" and "Windows Credential Manager". The
    /// service tries its providers in order and takes the first that accepts, so this provider only
    /// receives names that no earlier provider accepted.
    /// </summary>
    public bool CanHandle(string? vaultName)
    {
        var resolvedVaultName = VaultNames.Resolve(vaultName);
        return
            !string.IsNullOrWhiteSpace(resolvedVaultName) &&
            resolvedVaultName != "Database" &&
            resolvedVaultName != "Windows Credential Manager";
    }

    /// <summary>
    /// Supported default vaults come first, then vaults from Get-SecretVault that
    /// VaultNames.IsBuiltIn does not flag. If the PowerShell call throws, the error is logged and
    /// only the default vaults are returned.
    /// </summary>
    public IEnumerable<Vault> GetVaults()
    {
        var vaults = new List<Vault>();
        foreach (var vault in _defaultVaults.Where(vault => vault.Supported))
        {
            vaults.Add(new Vault
            {
                Name = vault.Name,
                ModuleName = vault.Module
            });
        }

        try
        {
            vaults.AddRange((IEnumerable<Vault>)usePowerShell(powerShell =>
            {
                powerShell
                    .AddStatement()
                    .AddCommand("Get-SecretVault");

                return powerShell
                    .Invoke<PSObject>()
                    .Select(obj => new Vault
                    {
                        Name = obj.Properties["Name"].Value as string,
                        ModuleName = obj.Properties["ModuleName"].Value as string,
                        Description = obj.Properties["Description"].Value as string
                    })
                    .Where(vault => !VaultNames.IsBuiltIn(vault.Name))
                    .ToList();
            }, "load secret vaults", false)!);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Failed to load vaults.");
        }

        return vaults;
    }

    /// <summary>
    /// Get-SecretInfo runs without a vault filter, so it covers every registered vault. Entries
    /// whose resolved vault is "Windows Credential Manager" are dropped, and DistinctBy keeps the
    /// first entry for each (vault, name) pair. Any exception yields an empty list rather than a
    /// partial one.
    /// </summary>
    public IEnumerable<Variable> ImportSecrets()
    {
        try
        {
            return (IEnumerable<Variable>)usePowerShell(powerShell =>
            {
                powerShell
                    .AddStatement()
                    .AddCommand("Get-SecretInfo");

                return powerShell
                    .Invoke()
                    .Where(obj => VaultNames.Resolve(obj.Properties["VaultName"].Value.ToString()) != "Windows Credential Manager")
                    .Select(obj => new Variable
                    {
                        Name = obj.Properties["Name"].Value.ToString(),
                        Vault = VaultNames.Resolve(obj.Properties["VaultName"].Value.ToString()),
                        Secret = true,
                        Type = obj.Properties["Type"].Value.ToString()
                    })
                    .DistinctBy(variable => (variable.Vault, variable.Name))
                    .ToList();
            }, "import secrets from vaults", false)!;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Failed to load secrets.");
            return [];
        }
    }

    /// <summary>
    /// The unlock statements and a Get-SecretInfo filtered by vault and name run in one pipeline on
    /// the validation runspace, and any output object counts as a match. A null delegate result and
    /// an exception both give false.
    /// </summary>
    public bool SecretExists(string vaultName, string name)
    {
        try
        {
            var exists = usePowerShell(powerShell =>
            {
                unlockVault(vaultName, powerShell);

                powerShell
                    .AddStatement()
                    .AddCommand("Get-SecretInfo")
                    .AddParameter("Vault", vaultName)
                    .AddParameter("Name", name);

                return powerShell.Invoke().FirstOrDefault() != null;
            }, "read secret information from vault", true);

            return exists as bool? ?? false;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Failed to read secret.");
            return false;
        }
    }

    /// <summary>
    /// Get-Secret -AsPlainText output is converted to T, and a string result goes through
    /// SecretValueSerializer.Deserialize&lt;T&gt;. The switch then normalises what the delegate
    /// returned: a T as is, a PSObject wrapping T unwrapped, a string or wrapped string
    /// deserialised, and anything else cast, where a failed cast lands in the catch and returns
    /// default. For T = PSCredential, the credential skips the string branch and the first arm
    /// returns it.
    /// </summary>
    public T? GetSecret<T>(string vaultName, string name, IDatabaseTransaction? tx = null)
    {
        try
        {
            var value = usePowerShell(powerShell =>
            {
                unlockVault(vaultName, powerShell);

                powerShell
                    .AddStatement()
                    .AddCommand("Get-Secret")
                    .AddParameter("Vault", vaultName)
                    .AddParameter("Name", name)
                    .AddParameter("AsPlainText");

                var secret = powerShell.Invoke<T>().FirstOrDefault();

                return secret is string serializedSecret
                    ? SecretValueSerializer.Deserialize<T>(serializedSecret)
                    : secret;
            }, "read secret from vault", false);

            return value is null
                ? default
                : value switch
                {
                    T typedValue => typedValue,
                    PSObject wrappedValue when wrappedValue.BaseObject is T typedValue => typedValue,
                    PSObject { BaseObject: string serializedSecret } => SecretValueSerializer.Deserialize<T>(serializedSecret),
                    string serializedSecret => SecretValueSerializer.Deserialize<T>(serializedSecret),
                    _ => (T)value
                };
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Failed to read secret.");
            return default;
        }
    }

    /// <summary>
    /// Returns true whenever Invoke does not throw. Non-terminating error records do not change the
    /// result; UseSecretManagementPowerShell only logs them.
    /// </summary>
    public bool SetSecret(string vaultName, string name, object? value, IDatabaseTransaction? tx = null)
    {
        try
        {
            return usePowerShell(powerShell =>
            {
                unlockVault(vaultName, powerShell);

                powerShell
                    .AddStatement()
                    .AddCommand("Set-Secret")
                    .AddParameter("Name", name)
                    .AddParameter("Secret", value)
                    .AddParameter("Vault", vaultName);

                powerShell.Invoke();

                return true;
            }, "set secret in vault", false) as bool? ?? false;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Failed to set secret.");
            return false;
        }
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so callers get no signal that the removal failed.
    /// </summary>
    public void DeleteSecret(string vaultName, string name)
    {
        try
        {
            usePowerShell(powerShell =>
            {
                unlockVault(vaultName, powerShell);

                powerShell
                    .AddStatement()
                    .AddCommand("Remove-Secret")
                    .AddParameter("Name", name)
                    .AddParameter("Vault", vaultName);

                powerShell.Invoke();

                return true;
            }, "remove secret from vault", false);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Failed to remove secret.");
        }
    }
}
