/*
 * Picks the Cache-Control value for a static-file request path: fingerprinted files under
 * /_framework/ get the year-long immutable policy, and all other paths must revalidate.
 */
namespace Universal.Server;

using Microsoft.AspNetCore.Http;

internal static partial class WasmAdminConsoleCachePolicy {
    internal const string Immutable = "public, max-age=31536000, immutable";
    internal const string Revalidate = "no-cache";
    static readonly string[] CompressedExtensions = [".br", ".gz"];

    internal static string GetCacheControl(PathString requestPath) {
        var fileName = requestPath.Value ?? string.Empty;
        foreach (var extension in CompressedExtensions) {
            if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) {
                // Only the first matching compression suffix is removed, so
                // /_framework/app.abc123def4.wasm.br is checked as app.abc123def4.wasm and is
                // immutable.
                fileName = fileName[..^extension.Length];
                break;
            }
        }

        return fileName.Contains("/_framework/", StringComparison.OrdinalIgnoreCase) &&
               FingerprintedFileName().IsMatch(Path.GetFileName(fileName))
            ? Immutable
            : Revalidate;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\.[a-z0-9]{10}\.[A-Za-z0-9]+$")]
    private static partial System.Text.RegularExpressions.Regex FingerprintedFileName();
}
