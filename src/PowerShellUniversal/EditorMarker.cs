/*
 * Describes one editor diagnostic: a severity, a message and the start and end line and column it
 * spans.
 */
namespace PowerShellUniversal
{
    public class EditorMarker
    {
        public EditorMarkerSeverity Severity { get; set; }

        public int StartLine { get; set; }

        public int StartColumn { get; set; }

        public int EndLine { get; set; }

        public int EndColumn { get; set; }

        public string Message { get; set; }
    }
}
