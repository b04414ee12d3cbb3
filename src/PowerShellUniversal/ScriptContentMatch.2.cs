namespace PowerShellUniversal
{
    /// <summary>
    /// Represents a single line match found when searching the contents of included PowerShell files.
    /// </summary>
    public sealed class ScriptContentMatch
    {
        /// <summary>
        /// All values are set only here and cannot change afterwards. LineNumber is stored exactly
        /// as passed.
        /// </summary>
        public ScriptContentMatch(string fullPath, int lineNumber, string line)
        {
            FullPath = fullPath;
            LineNumber = lineNumber;
            Line = line;
        }

        public string FullPath { get; }

        public int LineNumber { get; }

        public string Line { get; }
    }
}
