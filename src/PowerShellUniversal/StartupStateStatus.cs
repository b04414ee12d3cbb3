/*
 * Coarse startup status: loading, ready or error.
 */
namespace PowerShellUniversal;

public enum StartupStateStatus
{
    Loading,
    Ready,
    Error
}
