namespace PowerShellUniversal
{
    /// <summary>
    /// Where an identity came from.
    /// </summary>
    public enum IdentitySource
    {
        Git,
        Api,
        Dashboard,
        /// <summary>
        /// Marks identities created inside the server itself.
        /// </summary>
        Internal,
        /// <summary>
        /// Signed in through an outside identity provider, a directory (LDAP/Windows) or the vendor account.
        /// </summary>
        AzureAD,
        LDAP,
        Daldevel
    }
}
