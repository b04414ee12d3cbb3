/*
 * Maps legacy vault names onto their current names, and tells whether a name, after that mapping,
 * is one of the three built-in vaults.
 */
namespace PowerShellUniversal.Secrets
{
    static class VaultNames
    {
        public const string Database = "Database";
        public const string PowerShellSecretStore = "PowerShell Secret Store";
        public const string WindowsCredentialManager = "Windows Credential Manager";
        public const string LegacyPowerShellSecretStore = "PSUSecretStore";
        public const string LegacyWindowsCredentialManager = "BuiltInLocalVault";

        public static string Resolve(string vaultName)
        {
            // Only the two legacy names are rewritten, and null becomes an empty string; for
            // example "BuiltInLocalVault" resolves to "Windows Credential Manager".
            return vaultName switch
            {
                LegacyPowerShellSecretStore => PowerShellSecretStore,
                LegacyWindowsCredentialManager => WindowsCredentialManager,
                _ => vaultName ?? string.Empty
            };
        }

        public static bool IsBuiltIn(string vaultName)
        {
            var resolved = Resolve(vaultName);

            // The comparison is exact and case-sensitive, so "database" does not count as built
            // in.
            return resolved == Database ||
                   resolved == PowerShellSecretStore ||
                   resolved == WindowsCredentialManager;
        }
    }
}
