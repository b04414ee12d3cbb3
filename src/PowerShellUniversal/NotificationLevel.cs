/*
 * Severity of a notification: information, warning or error.
 */
namespace PowerShellUniversal
{
    public enum NotificationLevel
    {
        Information,
        Warning,
        Error
    }
}
