/*
 * Chooses the favicon response from the first Branding row's FavIcon value: null when nothing is
 * set, a redirect when the value looks like an image location, and otherwise an SVG that draws the
 * value as text. IsImageLocation makes that choice using URL scheme, path shape and file
 * extension.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using PowerShellUniversal;

namespace PowerShellUniversal
{
    internal static class FaviconUtility
    {
        /// <summary>
        /// A null result means no favicon is configured, so callers must handle it.
        /// </summary>
        internal static Microsoft.AspNetCore.Mvc.IActionResult GetConfiguredIcon(IDatabase database)
        {
            var icon = database.GetTable<Branding>().FirstOrDefault()?.FavIcon;

            if (string.IsNullOrWhiteSpace(icon))
                return null;

            if (IsImageLocation(icon))
                return new Microsoft.AspNetCore.Mvc.RedirectResult(icon);

            // Any other text, such as a single emoji, is HTML-encoded before it goes into the SVG,
            // so characters like < or & can't break the markup.
            return new Microsoft.AspNetCore.Mvc.ContentResult
            {
                Content = $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\"><text y=\".9em\" font-size=\"90\">{HtmlEncoder.Default.Encode(icon)}</text></svg>",
                ContentType = "image/svg+xml"
            };
        }

        private static bool IsImageLocation(string icon)
        {
            if (Uri.TryCreate(icon, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
                return true;

            // Path-shaped values count as locations: a leading slash, a relative prefix, or any
            // slash in text without whitespace, e.g. "img/icon.png"; "a / b" falls through.
            if (icon.StartsWith('/') ||
                icon.StartsWith("./", StringComparison.Ordinal) ||
                icon.StartsWith("../", StringComparison.Ordinal) ||
                icon.StartsWith("~/", StringComparison.Ordinal) ||
                (icon.Contains('/') && !icon.Any(char.IsWhiteSpace)))
            {
                return true;
            }

            // Query and fragment are dropped before the extension check, e.g. "favicon.ico?v=2"
            // becomes "favicon.ico", giving ".ico" and so true.
            var path = icon.Split(new[] { '?', '#' }, 2)[0];
            var extension = Path.GetExtension(path).ToLowerInvariant();
            return extension is ".ico" or ".png" or ".svg" or ".gif" or ".jpg" or ".jpeg" or ".webp" or ".avif" or ".apng" or ".bmp";
        }
    }
}
