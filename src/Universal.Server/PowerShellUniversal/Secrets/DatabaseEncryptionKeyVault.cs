/*
 * Reads the database encryption key from an Azure Key Vault secret and decodes its Base64 value
 * into raw bytes. A caller may pass a factory that builds the SecretClient from the vault URI;
 * without one, DefaultAzureCredential is used.
 */
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;

namespace PowerShellUniversal.Secrets;

public static class DatabaseEncryptionKeyVault
{
    public static byte[] Read(string secretUri, Func<Uri, SecretClient>? createClient = null)
    {
        var keyVaultSecret = new KeyVaultSecretIdentifier(new Uri(secretUri));

        // A versionless URI is rejected, so the key bytes stay pinned to one secret version.
        if (string.IsNullOrWhiteSpace(keyVaultSecret.Version))
        {
            throw new InvalidOperationException("Secrets:Database:EncryptionKey_AKV must include the secret version.");
        }

        var client = createClient?.Invoke(keyVaultSecret.VaultUri)
            ?? new SecretClient(keyVaultSecret.VaultUri, new DefaultAzureCredential());
        var response = client.GetSecret(keyVaultSecret.Name, keyVaultSecret.Version);

        return Convert.FromBase64String(response.Value.Value);
    }
}
