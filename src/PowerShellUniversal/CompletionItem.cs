/*
 * Request and result shapes for code completion: the request gives script text, cursor, line,
 * column and trigger; each result gives a PowerShell result type, replacement range and display
 * strings.
 */
using System;
using System.Management.Automation;

namespace PowerShellUniversal;

public class CompletionItem
{
    public CompletionResultType Type { get; set; }

    public int ColumnOffset { get; set; }
    public int ReplacementIndex { get; set; }
    public int ReplacementLength { get; set; }

    public string Label { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string FilterText { get; set; } = string.Empty;
    public string Help { get; set; } = string.Empty;
    public string ReplacementText {get;set;} = string.Empty;
}

public class CompletionRequest
{
    public int CursorPosition { get; set; }
    public int LineNumber { get; set; }
    public int ColumnNumber { get; set; }
    /// <summary>
    /// Nullable, so a request can carry no trigger character at all.
    /// </summary>
    public char? TriggerCharacter { get; set; }
    public string Content { get; set; } = string.Empty;
}
