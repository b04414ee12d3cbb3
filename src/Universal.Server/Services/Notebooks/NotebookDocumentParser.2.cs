/*
 * Appends a markdown cell, with its rendered HTML, to a shared list of notebook cells, skipping
 * text that is empty or whitespace.
 */
using System.Collections.Generic;

namespace Universal.Server.Services.Notebooks;

public static partial class NotebookDocumentParser
{
    private struct CellCollector
    {
        public List<Daldevel.PowerShellUniversal.Admin.V1.NotebookCell> cells;
    }

    private static void AddMarkdownCell(string text, ref CellCollector collector)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Count is read before Add, so with two cells already present the new cell gets index
            // 2, matching its list position.
            collector.cells.Add(new Daldevel.PowerShellUniversal.Admin.V1.NotebookCell
            {
                Index = collector.cells.Count,
                Markdown = text,
                Html = Services.Intelligence.SafeAgentMarkdownRenderer.Render(text)
            });
        }
    }
}
