/*
 * Three sync directions; TwoWay is 0 and the default.
 */
namespace PowerShellUniversal
{
    public enum GitSyncBehavior
    {
        TwoWay,
        OneWay,
        PushOnly
    }
}
