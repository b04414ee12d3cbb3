/*
 * Holds a notebook run's output text, error flag and blocks, each marked markdown or not.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Automation;

public sealed record NotebookExecutionOutput(string Text, bool HadErrors)
{
    public IReadOnlyList<NotebookExecutionBlock> Blocks { get; init; } = [];
}

public sealed record NotebookExecutionBlock(string Text, bool IsMarkdown);
