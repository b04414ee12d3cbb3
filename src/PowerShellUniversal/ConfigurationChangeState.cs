/*
 * Three change states; an unset value reads as Pending (0).
 */
namespace PowerShellUniversal
{
    public enum ConfigurationChangeState
    {
        Pending,
        Resolved,
        Ignored
    }
}
