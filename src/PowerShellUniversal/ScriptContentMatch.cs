/*
 * Records one search hit as an immutable triple of script path, line number and that line's text,
 * all set once by the constructor and exposed through getter-only properties.
 */
namespace PowerShellUniversal
{
    /// <summary>Represents a line from a script whose content matched a search.</summary>
    public sealed class ScriptContentMatch
    {
        public ScriptContentMatch(string fullPath, int lineNumber, string line)
        {
            this.FullPath = fullPath;
            this.LineNumber = lineNumber;
            this.Line = line;
        }

        /// <summary>Gets the script path.</summary>
        public string FullPath { get; }

        /// <summary>Gets the matching source line number.</summary>
        public int LineNumber { get; }

        /// <summary>Gets the matching source line content.</summary>
        public string Line { get; }
    }
}
