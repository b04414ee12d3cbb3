/*
 * Turns the first branding record's favicon setting into an HTTP response. It returns null when
 * the setting is unset, and a redirect when IsImageLocation judges the value to be a URL or path.
 * Otherwise it returns an SVG that draws the value as text.
 */
using System.IO;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc;

namespace PowerShellUniversal;

internal static class FaviconUtility
{
    internal static IActionResult? GetConfiguredIcon(IDatabase database)
    {
        var icon = database.GetTable<Branding>().FirstOrDefault()?.FavIcon;

        if (string.IsNullOrWhiteSpace(icon))
        {
            return null;
        }

        if (IsImageLocation(icon))
        {
            return new RedirectResult(icon);
        }

        // The value is HTML-encoded so that characters such as < or & render as text inside the
        // SVG instead of breaking its markup.
        return new ContentResult
        {
            Content = @"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 100 100""><text y="".9em"" font-size=""90"">" + HtmlEncoder.Default.Encode(icon) + @"</text></svg>",
            ContentType = "image/svg+xml"
        };
    }

    private static bool IsImageLocation(string icon)
    {
        if (Uri.TryCreate(icon, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return true;
        }

        // Relative or rooted paths count as locations, as does any slash-containing value without
        // whitespace, such as img/logo.png.
        if (icon.StartsWith('/') ||
            icon.StartsWith("./", StringComparison.Ordinal) ||
            icon.StartsWith("../", StringComparison.Ordinal) ||
            icon.StartsWith("~/", StringComparison.Ordinal) ||
            icon.Contains('/') && !icon.Any(char.IsWhiteSpace))
        {
            return true;
        }

        // Query and fragment are dropped first, so "icon.PNG?v=2" yields ".png" and matches.
        var path = icon.Split(['?', '#'], 2)[0];

        return Path.GetExtension(path).ToLowerInvariant() is
            ".ico" or ".png" or ".svg" or ".gif" or ".jpg" or ".bmp" or ".jpeg" or ".webp" or ".avif" or ".apng";
    }
}
