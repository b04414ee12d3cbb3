/*
 * Middleware run results: pending, completed, denied, skipped or failed.
 */
namespace PowerShellUniversal
{
    public enum MiddlewareOutcome
    {
        Pending,
        Completed,
        Denied,
        Skipped,
        Failed
    }
}
