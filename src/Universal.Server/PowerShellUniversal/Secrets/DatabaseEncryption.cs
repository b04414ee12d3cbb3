using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PowerShellUniversal.Secrets
{
    public static class DatabaseEncryption
    {
        /// <summary>
        /// Encrypts a plain text string using AES encryption with the provided encryption key.
        /// </summary>
        /// <param name="plainText">The plain text string to encrypt.</param>
        /// <param name="key">The encryption key used for AES encryption.</param>
        /// <returns>The encrypted string in Base64 format.</returns>
        public static string Encrypt(string plainText, byte[] key)
        {
            ArgumentNullException.ThrowIfNull(plainText);
            ArgumentNullException.ThrowIfNull(key);

            using (var aes = Aes.Create())
            {
                using (var encryptor = aes.CreateEncryptor(key, new byte[16]))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            using (var streamWriter = new StreamWriter(cryptoStream))
                            {
                                streamWriter.Write(plainText);
                            }
                        }
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts an encrypted string using AES decryption with the provided encryption key.
        /// </summary>
        /// <param name="cipherText">The encrypted string in Base64 format.</param>
        /// <param name="key">The encryption key used for AES decryption.</param>
        /// <returns>The decrypted plain text string.</returns>
        public static string Decrypt(string cipherText, byte[] key) => Decrypt(cipherText, key, new UTF8Encoding(false));

        /// <summary>
        /// Decrypts an encrypted string and rejects malformed ciphertext or invalid UTF-8.
        /// </summary>
        /// <param name="cipherText">The encrypted string in Base64 format.</param>
        /// <param name="key">The encryption key used for AES decryption.</param>
        /// <param name="plainText">When successful, receives the decrypted plain text string.</param>
        /// <returns>True when decryption succeeds; otherwise false.</returns>
        public static bool TryDecryptStrict(string cipherText, byte[] key, out string plainText)
        {
            try
            {
                plainText = Decrypt(cipherText, key, new UTF8Encoding(false, true));
                return true;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is DecoderFallbackException)
            {
                plainText = string.Empty;
                return false;
            }
        }

        private static string Decrypt(string cipherText, byte[] key, Encoding encoding)
        {
            ArgumentNullException.ThrowIfNull(cipherText);
            ArgumentNullException.ThrowIfNull(key);

            using (var aes = Aes.Create())
            {
                using (var decryptor = aes.CreateDecryptor(key, new byte[16]))
                {
                    using (var memoryStream = new MemoryStream(Convert.FromBase64String(cipherText)))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (var streamReader = new StreamReader(cryptoStream, encoding))
                            {
                                return streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
        }
    }
}
