using System.Text;

namespace PowerShellUniversal.Configuration;

internal static partial class ConfigurationTextEncoding
{
    /// <summary>
    /// Refuses text the encoding can't hold, and text that starts with a byte order mark of its
    /// own (written with the file's mark, it would read back as a different text).
    /// </summary>
    internal static void Validate(string text, string path, Encoding encoding)
    {
        if (text.StartsWith('\uFEFF'))
        {
            throw Error("AmbiguousBom", path, encoding.WebName);
        }

        try
        {
            Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetByteCount(text);
        }
        catch (EncoderFallbackException)
        {
            throw Error("InvalidEncodedText", path, encoding.WebName);
        }
    }
}
