/*
 * Holds string constants naming the Demo and OneWayGitSync server modes.
 */
namespace PowerShellUniversal
{
    public static class Modes
    {
        public const string Demo = "Demo";
        public const string OneWayGitSync = "OneWayGitSync";
}
}
