/*
 * Converts configuration text between strings and bytes under strict encodings and turns failures
 * into localized ValidationExceptions drawn from a resource table. Projection parses an encoding
 * name with an optional "-bom" suffix into an encoding and BOM flag for Encode. Decode detects a
 * byte-order mark, falls back to strict UTF-8, and reports the encoding and whether a mark was
 * present. ReadAsync sends file bytes through Decode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Configuration
{
    internal static partial class ConfigurationTextEncoding
    {
        private static readonly ResourceManager Errors = new("PowerShellUniversal.Configuration.ConfigurationTextErrors", typeof(ConfigurationTextEncoding).Assembly);

        private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".ps1", ".psm1", ".psd1", ".md", ".txt", ".json", ".xml", ".yaml", ".yml", ".csv", ".html", ".htm", ".css", ".js", ".ts", ".jsx", ".tsx", ".razor", ".axaml", ".cs", ".config", ".svg" };

        /// <summary>
        /// The resource string is formatted with the path as {0} and the encoding as {1}; a missing
        /// key raises InvalidOperationException instead of a validation error.
        /// </summary>
        internal static ValidationException Error(string key, string path, string encoding) => new(string.Format(CultureInfo.CurrentCulture, Errors.GetString(key, CultureInfo.CurrentUICulture) ?? throw new InvalidOperationException("Missing text conversion resource '" + key + "'."), path, encoding));

        internal static string ModuleError(string reason) => Errors.GetString("Module" + reason, CultureInfo.CurrentUICulture) ?? throw new InvalidOperationException("Missing module validation resource '" + reason + "'.");

        /// <summary>
        /// The extension match ignores case; a path with no extension yields an empty string and is
        /// rejected.
        /// </summary>
        internal static void RequireTextAsset(string path) { if (!TextExtensions.Contains(Path.GetExtension(path))) throw Error("TextAssetRequired", path, "UTF-8/UTF-16/UTF-32"); }

        internal static (Encoding Encoding, bool Bom) Projection(string name, string path)
        {
            if (string.IsNullOrWhiteSpace(name)) throw Error("UnsupportedEncoding", path, name ?? string.Empty);
            // For example, "utf-16-bom" gives hasBom true and baseName "utf-16".
            var hasBom = name.EndsWith("-bom", StringComparison.OrdinalIgnoreCase);
            try
            {
                var baseName = hasBom ? name[..^4] : name;
                // Exception fallbacks make characters that cannot be encoded or decoded throw
                // instead of being silently replaced.
                return (Encoding.GetEncoding(baseName, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback), hasBom);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { throw Error("UnsupportedEncoding", path, name); }
        }

        /// <summary>
        /// Null text passes without a check; other text is validated against UTF-8.
        /// </summary>
        internal static void Validate(string? text, string path) { if (text != null) Validate(text, path, Encoding.UTF8); }

        internal static byte[] Encode(string text, string path, Encoding encoding, bool bom)
        {
            // Text is validated before any bytes are produced.
            Validate(text, path, encoding);
            var payload = encoding.GetBytes(text);
            if (!bom) return payload;
            // The preamble is prepended only when bom is set; an encoding with an empty preamble
            // returns the payload unchanged.
            var preamble = encoding.GetPreamble();
            byte[] result = new byte[preamble.Length + payload.Length]; int o = 0;
            preamble.CopyTo(result.AsSpan(o)); o += preamble.Length; payload.CopyTo(result.AsSpan(o)); o += payload.Length;
            return result;
        }

        internal static (string Text, Encoding Encoding, bool Bom) Decode(byte[] bytes, string path)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            // Strict UTF-8 is the default when no mark matches. UTF-32 LE is tested before UTF-16
            // LE because FF FE is a prefix of FF FE 00 00.
            Encoding encoding = new UTF8Encoding(true, true);
            int o = 0;
            if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 })) { encoding = new UTF32Encoding(false, true, true); o = 4; }
            else if (bytes.AsSpan().StartsWith(new byte[] { 0, 0, 0xFE, 0xFF })) { encoding = new UTF32Encoding(true, true, true); o = 4; }
            else if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) o = 3;
            else if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE })) { encoding = new UnicodeEncoding(false, true, true); o = 2; }
            else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF })) { encoding = new UnicodeEncoding(true, true, true); o = 2; }
            try
            {
                var text = encoding.GetString(bytes, o, bytes.Length - o);
                Validate(text, path, encoding);
                // Bom reports whether a mark was stripped; for example, bytes starting with EF BB
                // BF give UTF-8 with Bom true.
                return (text, encoding, o != 0);
            }
            catch (DecoderFallbackException) { throw Error("InvalidEncodedText", path, encoding.WebName); }
        }

        internal static async Task<string> ReadAsync(string path, CancellationToken cancellationToken = default) => Decode(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), path).Text;
    }
}
