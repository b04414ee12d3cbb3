/*
 * Kinds of change a system event reports.
 */
namespace PowerShellUniversal
{
    public enum SystemEventType
    {
        Create,
        Delete,
        Modify
    }
}
