/*
 * Serves the WASM console's index.html with a base element and a marker meta tag inserted right
 * after the opening head tag, so relative asset URLs resolve under the console path behind any
 * path base, and the page is never stored by caches.
 */
namespace Universal.Server;

using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

internal static partial class WasmAdminConsolePage {
    internal static readonly PathString ConsolePath = new("/admin/");
    private const string PageFile = "index.html";

    internal const string ClassicConsoleMeta = "psu-classic-console";

    internal static async Task WriteAsync(HttpContext context, IFileProvider files) {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(files);

        var file = files.GetFileInfo(PageFile);
        // A missing index.html yields a bare 404 with no body.
        if (!file.Exists) {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        string page;
        await using (var stream = file.CreateReadStream())
        using (var reader = new StreamReader(stream)) {
            page = await reader.ReadToEndAsync(context.RequestAborted).ConfigureAwait(false);
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "private, no-store";
        await context.Response.WriteAsync(AddBase(page, context.Request.PathBase), context.RequestAborted).ConfigureAwait(false);
    }

    internal static string AddBase(string page, PathString pathBase) {
        ArgumentNullException.ThrowIfNull(page);
        // With path base /psu the href is /psu/admin/; HTML-encoding keeps the path from ending
        // the attribute value early.
        var href = HtmlEncoder.Default.Encode(pathBase.Add(ConsolePath).ToUriComponent());
        var match = HeadElement().Match(page);
        if (!match.Success) {
            throw new InvalidOperationException("The admin console index.html has no head element.");
        }

        return page.Insert(match.Index + match.Length, $"<base href=\"{href}\"><meta name=\"{ClassicConsoleMeta}\" content=\"true\">");
    }

    /// <summary>
    /// Matches the first &lt;head&gt; or &lt;head ...&gt; with attributes but not &lt;header&gt;,
    /// case-insensitively, with a one-second match timeout.
    /// </summary>
    [GeneratedRegex("<head(\\s[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 1000)]
    private static partial Regex HeadElement();
}
