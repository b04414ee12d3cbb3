/*
 * Describes the Microsoft.PowerShell.SecretStore vault. Unlock and Configure only queue statements
 * on the caller's PowerShell instance, reading the store password from configuration each time,
 * and the caller's Invoke runs them.
 */
using System.Management.Automation;

namespace PowerShellUniversal.Secrets;

public class SecretStoreVault : ISecretVault
{
    public string Name => "PowerShell Secret Store";

    public string Module => "Microsoft.PowerShell.SecretStore";

    public bool Supported => true;

    public void Unlock(PowerShell powerShell, IConfigurationService configurationService)
    {
        var vaultPassword = configurationService.GetSetting(ConfigurationSetting.SecretStorePassword);

        powerShell.AddStatement()
            .AddCommand("Import-Module")
            .AddArgument(Module);

        // Cleared first so a stale error left by an earlier unlock in the same runspace is never
        // rethrown.
        powerShell.AddStatement()
            .AddScript("$secretStoreUnlockError = $null");

        powerShell.AddStatement()
            .AddCommand("Microsoft.PowerShell.Utility\\Set-Variable")
            .AddParameter("Name", "secretStorePassword")
            .AddParameter("Value", vaultPassword.ToSecureString());

        // UnlockVault reports failure through its ref argument, which the script rethrows as a
        // terminating error.
        powerShell.AddStatement()
            .AddScript("if (-not [Microsoft.PowerShell.SecretStore.LocalSecretStore]::UnlockVault($secretStorePassword, [ref] $secretStoreUnlockError)) { throw $secretStoreUnlockError }");
    }

    public void Configure(PowerShell powerShell, IConfigurationService configurationService)
    {
        var vaultPassword = configurationService.GetSetting(ConfigurationSetting.SecretStorePassword);

        // Confirm is set to false so the cmdlet does not prompt in a non-interactive runspace.
        powerShell.AddStatement()
            .AddCommand("Set-SecretStoreConfiguration")
            .AddParameter("Password", vaultPassword.ToSecureString())
            .AddParameter("Confirm", false);
    }
}
