/*
 * Converts configuration text between strings and bytes with strict encoders and decoders, and
 * builds localized validation errors from an embedded resource table. Projection turns an encoding
 * name, optionally suffixed -bom, into an Encoding and a preamble flag that Encode then uses;
 * Decode detects a byte-order mark, falls back to UTF-8, and reports which encoding it used and
 * whether a mark was present.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Resources;
using System.Text;
using Microsoft.EntityFrameworkCore.Metadata;

namespace PowerShellUniversal.Configuration
{
    internal static partial class ConfigurationTextEncoding
    {
        private static readonly ResourceManager Errors = new(typeof(ConfigurationTextEncoding).Namespace + ".ConfigurationTextErrors", typeof(ConfigurationTextEncoding).Assembly);

        /// <summary>
        /// Throws InvalidOperationException when the resource key is absent rather than formatting
        /// a null message; path and encoding become format arguments 0 and 1.
        /// </summary>
        internal static ValidationException Error(string key, string path, string encoding) => new(string.Format(
            CultureInfo.CurrentCulture,
            Errors.GetString(key, CultureInfo.CurrentUICulture) ?? throw new InvalidOperationException($"Missing text conversion resource '{key}'."),
            path,
            encoding));

        internal static string ModuleError(string reason) => Errors.GetString("Module" + reason, CultureInfo.CurrentUICulture)
            ?? throw new InvalidOperationException($"Missing module validation resource '{reason}'.");
        private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".ps1",".psm1",".psd1",".md",".txt",".json",".xml",".yaml",".yml",".csv",".html",".htm",".css",".js",".ts",".jsx",".tsx",".razor",".axaml",".cs",".config",".svg" };
        /// <summary>
        /// Compared case-insensitively; a path without an extension yields an empty string, which
        /// is not listed, so it is rejected.
        /// </summary>
        internal static void RequireTextAsset(string path)
        { if (!TextExtensions.Contains(Path.GetExtension(path))) throw Error("TextAssetRequired", path, "UTF-8/UTF-16/UTF-32"); }
        internal static (Encoding Encoding, bool Bom) Projection(string name, string path)
        {
            if (string.IsNullOrWhiteSpace(name)) throw Error("UnsupportedEncoding", path, name ?? string.Empty);
            // For utf-8-bom the last four characters are cut, giving utf-8 with bom true.
            bool bom = name.EndsWith("-bom", StringComparison.OrdinalIgnoreCase);
            // Exception fallbacks make characters the encoding cannot represent throw instead of
            // being silently replaced.
            try { return (Encoding.GetEncoding(bom ? name[..^4] : name, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback), bom); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { throw Error("UnsupportedEncoding", path, name); }
        }
        internal static void Validate(string? text, string path)
        { if (text != null) Validate(text, path, Encoding.UTF8); }
        internal static byte[] Encode(string text, string path, Encoding encoding, bool bom)
        {
            Validate(text, path, encoding);
            var payload = encoding.GetBytes(text);
            if (!bom) return payload;
            var preamble = encoding.GetPreamble(); var result = new byte[preamble.Length + payload.Length]; int o = 0;
            preamble.CopyTo(result.AsSpan(o, preamble.Length)); o += preamble.Length;
            payload.CopyTo(result.AsSpan(o, payload.Length)); o += payload.Length;
            return result;
        }
        internal static (string Text, Encoding Encoding, bool Bom) Decode(byte[] bytes, string path)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            Encoding encoding = new UTF8Encoding(true, true); int skip = 0;
            // The UTF-32 little-endian mark begins with the UTF-16 little-endian mark, so it must
            // be tested first; with no mark the default is strict UTF-8 and nothing is skipped.
            if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xff, 0xfe, 0, 0])) { encoding = new UTF32Encoding(false, true, true); skip = 4; }
            else if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0, 0, 0xfe, 0xff])) { encoding = new UTF32Encoding(true, true, true); skip = 4; }
            else if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xef, 0xbb, 0xbf])) skip = 3;
            else if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xff, 0xfe])) { encoding = new UnicodeEncoding(false, true, true); skip = 2; }
            else if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xfe, 0xff])) { encoding = new UnicodeEncoding(true, true, true); skip = 2; }
            // Only decoding failures are translated, reported with the encoding's web name; Bom is
            // true whenever a mark was skipped.
            try { var text = encoding.GetString(bytes, skip, bytes.Length - skip); Validate(text, path, encoding); return (text, encoding, skip > 0); }
            catch (DecoderFallbackException) { throw Error("InvalidEncodedText", path, encoding.WebName); }
        }
        /// <summary>
        /// Only the text is returned; the detected encoding and mark flag are discarded.
        /// </summary>
        internal static async Task<string> ReadAsync(string path, CancellationToken cancellationToken = default)
            => Decode(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), path).Text;
    }
}
