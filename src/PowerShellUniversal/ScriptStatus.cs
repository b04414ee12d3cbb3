/*
 * Script publication states, from draft through review to published, or disabled.
 */
namespace PowerShellUniversal
{
    public enum ScriptStatus
    {
        Draft,
        Pending_Review,
        Published,
        Disabled
    }
}
