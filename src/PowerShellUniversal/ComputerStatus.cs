/*
 * Seven computer states; the default value 0 is Offline, not Unknown.
 */
namespace PowerShellUniversal
{
    public enum ComputerStatus
    {
        Offline,
        Online,
        Busy,
        Loading,
        StartupError,
        Unknown,
        Restarting
    }
}
