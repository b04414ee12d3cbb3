/*
 * Mode names as constants. nameof makes each equal its own name, so Demo is "Demo".
 */
namespace PowerShellUniversal.Utilities;

public static class Modes
{
    public const string Demo = nameof(Demo);
    public const string OneWayGitSync = nameof(OneWayGitSync);
}
