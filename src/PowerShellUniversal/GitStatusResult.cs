/*
 * Seventeen git outcomes, numbered by position, so Running is 0 and is the default rather than
 * Success. Inserting a member renumbers every later one.
 */
namespace PowerShellUniversal
{
    public enum GitStatusResult
    {
        Running,
        Success,
        Failed,
        Skipped,
        EditInProgress,
        Conflict,
        Cancelled,
        NetworkError,
        InvalidCredentials,
        InvalidSshKey,
        LocalAndRemoteChanges,
        UnmanagedRepository,
        Timeout,
        AuthenticationPromptHang,
        MissingRemote,
        ConfigurationError,
        ConfigurationReloadError,
    }
}
