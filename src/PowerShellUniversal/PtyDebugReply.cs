/*
 * Holds a finished flag and text output that defaults to empty.
 */
namespace PowerShellUniversal
{
    public sealed class PtyDebugReply
    {
        public bool Finished { get; set; }

        public string Output { get; set; } = "";
    }
}
