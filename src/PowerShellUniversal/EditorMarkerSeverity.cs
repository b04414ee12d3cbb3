/*
 * Severities use explicit values 1, 2, 4 and 8, so no named member is 0.
 */
namespace PowerShellUniversal
{
    public enum EditorMarkerSeverity
    {
        Hint = 1,
        Info = 2,
        Warning = 4,
        Error = 8
    }
}
