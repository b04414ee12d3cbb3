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
        Internal
    }
}
