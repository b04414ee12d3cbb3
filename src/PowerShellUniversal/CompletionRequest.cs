/*
 * Types for code completion. CompletionRequest carries the editor content and the cursor location,
 * and CompletionItem describes one suggestion and the span of text it replaces.
 */
namespace PowerShellUniversal
{
    public class CompletionRequest
    {
        public int CursorPosition { get; set; }

        public int LineNumber { get; set; }

        public int ColumnNumber { get; set; }

        /// <summary>
        /// Nullable, so a request can leave the trigger character unset.
        /// </summary>
        public char? TriggerCharacter { get; set; }

        /// <summary>
        /// Defaults to an empty string, so Content is not null unless it is set to null.
        /// </summary>
        public string Content { get; set; } = string.Empty;
    }

    public class CompletionItem
    {
        public string Label { get; set; } = string.Empty;

        public string Text { get; set; } = string.Empty;

        public string FilterText { get; set; } = string.Empty;

        public string Help { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the PowerShell Text completion result type.
        /// </summary>
        public System.Management.Automation.CompletionResultType Type { get; set; } = System.Management.Automation.CompletionResultType.Text;

        public int ColumnOffset { get; set; }

        public string ReplacementText { get; set; } = string.Empty;

        public int ReplacementIndex { get; set; }

        public int ReplacementLength { get; set; }
    }
}
