using System.IO;
using Microsoft.Extensions.Configuration;

namespace PSUCLI;

/// <summary>
/// The AES key the server encrypts its Database vault secrets with.
/// </summary>
internal static class PasswordHasherAES
{
    /// <summary>
    /// The key the configuration names, in the order the server reads it (Secrets:Database:
    /// EncryptionKey_File, _B64, _AKV, EncryptionKey, Password), else the legacy static key: the
    /// same resolution as psu's admin and encryption-key commands without key options.
    /// </summary>
    internal static byte[] GetEncryptionKey(IConfiguration configuration) =>
        AdminCommandUtilities.ResolveEncryptionKey(null, null, null, 0, new AdminSettings(configuration, null, false, null), TextWriter.Null, out _);
}
