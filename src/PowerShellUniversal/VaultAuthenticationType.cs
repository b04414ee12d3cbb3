/*
 * How a vault authenticates: default, managed identity or client secret.
 */
namespace PowerShellUniversal
{
    public enum VaultAuthenticationType
    {
        Default,
        ManagedIdentity,
        ClientSecret
    }
}
