/*
 * Helpers for building notebook cells from Markdown: fenced blocks are classed as PowerShell by
 * their info string, non-blank prose becomes a Markdown cell with rendered HTML, and a matcher
 * tests PowerShell tokens against a code offset.
 */
using Markdig;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;
using System;
using System.Collections.Generic;
using System.Management.Automation.Language;
using System.Runtime.InteropServices;
using Universal.Server.Services.Intelligence;
using Daldevel.PowerShellUniversal.Admin.V1;

namespace Universal.Server.Services.Notebooks;

public static partial class NotebookDocumentParser
{
    private static bool IsPowerShellFence(FencedCodeBlock block)
        => string.Equals(block.Info, "powershell", StringComparison.OrdinalIgnoreCase)
            || string.Equals(block.Info, "pwsh", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each cell's Index is the list count before adding, so indices follow append order from zero;
    /// blank or whitespace-only text adds nothing.
    /// </summary>
    private static void AddMarkdownCell(string text, ref ParseState state)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            state.cells.Add(new NotebookCell
            {
                Index = state.cells.Count,
                Markdown = text,
                Html = SafeAgentMarkdownRenderer.Render(text),
            });
            return;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ParseState
    {
        public List<NotebookCell> cells;
    }

    private sealed class TokenOffsetMatcher
    {
        public int? codeOffset;
        public Func<Token, bool>? cachedPredicate;

        /// <summary>
        /// Both ends are exclusive: a token spanning 5 to 10 matches offset 7 but not 10, and a
        /// null offset never matches.
        /// </summary>
        internal bool SpansOffset(Token item)
        {
            return item.Extent.StartOffset < codeOffset && item.Extent.EndOffset > codeOffset;
        }

        /// <summary>
        /// Unlike SpansOffset, this also matches a token ending exactly at the offset, so offset 10
        /// matches a 5-to-10 token.
        /// </summary>
        internal bool SpansOrEndsAtOffset(Token item)
        {
            return item.Extent.StartOffset < codeOffset && item.Extent.EndOffset >= codeOffset;
        }
    }
}
