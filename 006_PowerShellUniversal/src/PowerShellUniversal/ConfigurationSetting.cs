namespace PowerShellUniversal
{
    public enum ConfigurationSetting
    {
        /// <summary>
        /// Every value comes from its position. Append new settings at the end; inserting one
        /// shifts the number of every setting after it.
        /// </summary>
        ApiUrl,
        RepositoryPath,
        ConnectionString,
        GitRemote,
        GitUserName,
        GitPassword,
        JwtAudience,
        JwtIssuer,
        JwtSigningKey,
        AssetFolder,
        OpenIdConnectEnabled,
        WsFedEnabled,
        SessionTimeout,
        WindowsAuthenticationEnabled,
        ConfigurationScript,
        GitBranch,
        GitSyncBehavior,
        GitInitializeBehavior,
        Plugins,
        JobHandshakeTimeout,
        JobDebugging,
        ContinueJobOnServerStop,
        DashboardStartupTimeout,
        SecretStorePassword,
        Mode,
        GrpcPort,
        BasePath,
        GitSyncInterval,
        ExternalGitClient,
        GitProxy,
        GitManualMode,
        ExperimentalFeatures,
        GitMode,
        GitSyncTimeout,
        DisableModuleDiscovery,
        HideAdminConsole,
        ConfigurationChangeTrackingEnabled,
        DatabaseEncryptionKey,
        DatabaseEncryptionPassword,
        DatabaseEncryptionKeyFile,
        DatabaseEncryptionKeyB64,
        DatabaseEncryptionKeyAkv
    }
}
