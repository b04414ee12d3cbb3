#nullable disable
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PowerShellUniversal
{
    /// <summary>
    /// Utility helpers for creating deterministic values for configuration file contents.
    /// </summary>
    public static class ConfigurationChangeHash
    {
        /// <summary>
        /// ETag value used when a configuration file is missing.
        /// </summary>
        public const string MissingFileETag = "\"missing\"";

        /// <summary>
        /// Creates a stable ETag (SHA256 base64 encoded) for the provided body contents.
        /// </summary>
        /// <param name="contents">Configuration file contents to hash.</param>
        /// <returns>SHA256 base64 value for the content.</returns>
        public static string ComputeETag(string contents)
        {
            // The hash is wrapped in double quotes, the quoted form HTTP ETags use, so it compares
            // directly with MissingFileETag.
            return $"\"{ComputeSha(contents)}\"";
        }

        /// <summary>
        /// Creates a stable SHA256 base64 value for the provided body contents.
        /// </summary>
        /// <param name="contents">Configuration file contents to hash.</param>
        /// <returns>SHA256 base64 value for the content.</returns>
        public static string ComputeSha(string contents)
        {
            // Null hashes the same as an empty string, so both give one value.
            if (contents == null)
            {
                contents = string.Empty;
            }

            // Encoding.UTF8.GetBytes adds no byte order mark, so the same text always gives the
            // same bytes.
            return ComputeSha(Encoding.UTF8.GetBytes(contents));
        }

        /// <summary>
        /// Creates a stable SHA256 base64 value for the provided body contents.
        /// </summary>
        /// <param name="contents">Configuration file contents to hash.</param>
        /// <returns>SHA256 base64 value for the content.</returns>
        public static string ComputeSha(byte[] contents)
        {
            using var hash = SHA256.Create();
            // A SHA-256 digest is 32 bytes, so the Base64 text is always 44 characters ending in a
            // single '='.
            return Convert.ToBase64String(hash.ComputeHash(contents));
        }

        /// <summary>
        /// Creates a stable SHA256 base64 value for the provided body contents.
        /// </summary>
        /// <param name="contents">Configuration file contents to hash.</param>
        /// <returns>SHA256 base64 value for the content.</returns>
        public static string ComputeSha(Stream contents)
        {
            using var hash = SHA256.Create();
            // Reads from the stream's current position to its end. The stream is neither rewound
            // nor disposed here.
            return Convert.ToBase64String(hash.ComputeHash(contents));
        }
    }
}
