using System.Management.Automation.Language;
using Daldevel.PowerShellUniversal.Admin.V1;
using Markdig;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;

namespace Universal.Server.Services.Notebooks;

public static partial class NotebookDocumentParser
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseYamlFrontMatter().Build();

    /// <summary>
    /// Splits a notebook document into cells: each ```powershell (or ```pwsh) fence becomes an
    /// executable code cell, and the markdown between fences becomes a text cell. A leading YAML
    /// front matter block belongs to no cell. Cells are numbered from zero in document order.
    /// </summary>
    public static List<NotebookCell> Parse(string content)
    {
        content ??= string.Empty;
        var state = new ParseState { cells = [] };
        var position = 0;
        foreach (var block in Markdown.Parse(content, Pipeline))
        {
            if (block is YamlFrontMatterBlock)
            {
                position = Math.Min(content.Length, block.Span.End + 1);
                continue;
            }

            if (block is not FencedCodeBlock fence || !IsPowerShellFence(fence))
            {
                continue;
            }

            AddMarkdownCell(content[position..fence.Span.Start].Trim(), ref state);
            var code = fence.Lines.ToString();
            var ast = Parser.ParseInput(code, out _, out _);
            state.cells.Add(new NotebookCell
            {
                Index = state.cells.Count,
                Executable = true,
                Code = code,
                HasParameterBlock = ast.ParamBlock is not null,
            });
            position = Math.Min(content.Length, fence.Span.End + 1);
        }

        AddMarkdownCell(content[position..].Trim(), ref state);
        return state.cells;
    }
}
