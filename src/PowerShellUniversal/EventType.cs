/*
 * Twenty-six event kinds with implicit values, from JobCanceled (0) to NotificationCreated (25);
 * for example, UserLogin is 9. Inserting a member renumbers every later one.
 */
namespace PowerShellUniversal
{
    public enum EventType
    {
        JobCanceled,
        JobFailed,
        JobCompleted,
        JobStarted,
        JobFeedbackRequested,
        ServerStarted,
        ServerStopped,
        DashboardStarted,
        DashboardStopped,
        UserLogin,
        RevokedAppTokenUsage,
        ProtectEvent,
        ApiAuthenticationFailed,
        ApiError,
        NewUserLogin,
        GitSync,
        LicenseExpiring,
        LicenseExpired,
        DashboardSessionExpired,
        JobTimedOut,
        HealthCheckFailed,
        EventHubConnected,
        EventHubDisconnected,
        ComputerOffline,
        JobError,
        NotificationCreated
    }
}
