using Markdig;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Universal.Server.Services.Intelligence;

/// <summary>
/// Renders markdown written by users or agents (notebook text cells, agent replies) to HTML that is
/// safe to insert into a page: raw HTML is escaped rather than passed through, and links or images
/// with a script-capable scheme lose their target.
/// </summary>
public static class SafeAgentMarkdownRenderer
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    public static string Render(string markdown)
    {
        var document = Markdown.Parse(markdown ?? string.Empty, Pipeline);
        foreach (var link in document.Descendants<LinkInline>())
        {
            if (!IsSafeUrl(link.Url))
            {
                link.Url = string.Empty;
            }
        }

        return document.ToHtml(Pipeline);
    }

    private static bool IsSafeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return true;
        }

        // Relative links have no scheme; absolute ones must be web or mail links.
        return !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is "http" or "https" or "mailto";
    }
}
