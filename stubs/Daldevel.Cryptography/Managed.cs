// Stand-in for the Daldevel.Cryptography password hashing package, which no package registry
// serves. Written from this code base's calls (the CLI's admin reset, the server's sign-in):
// HashPassword(password[, version]) and VerifyPassword(password, hash, null). Its own format:
// PBKDF2 with a random salt, the version and iteration count stored in front of the hash.
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Daldevel.Cryptography;

/// <summary>
/// The hash formats. V2: PBKDF2-HMAC-SHA512, 16-byte random salt, 32-byte key.
/// </summary>
public enum PasswordHashVersion : byte
{
    V2 = 2
}

/// <summary>
/// Password hashing in managed code. A hash is [version (1 byte)][iterations (4 bytes, big
/// endian)][salt (16 bytes)][key (32 bytes)], so a hash made with other iterations still verifies.
/// </summary>
public static class Managed
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int HeaderSize = 1 + 4;
    private const int Iterations = 100_000;

    public static byte[] HashPassword(byte[] password, PasswordHashVersion version = PasswordHashVersion.V2)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (version != PasswordHashVersion.V2)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        var hash = new byte[HeaderSize + SaltSize + KeySize];
        hash[0] = (byte)version;
        BinaryPrimitives.WriteInt32BigEndian(hash.AsSpan(1, 4), Iterations);
        RandomNumberGenerator.Fill(hash.AsSpan(HeaderSize, SaltSize));
        Rfc2898DeriveBytes.Pbkdf2(password, hash.AsSpan(HeaderSize, SaltSize), hash.AsSpan(HeaderSize + SaltSize), Iterations, HashAlgorithmName.SHA512);
        return hash;
    }

    /// <summary>
    /// True when the password gives the hash. The callers pass null as the third argument; this
    /// stand-in takes no secret key beside the password and refuses one.
    /// </summary>
    public static bool VerifyPassword(byte[] password, byte[] hash, byte[] secret)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(hash);
        if (secret != null)
        {
            throw new NotSupportedException("A secret key is not supported.");
        }

        if (hash.Length != HeaderSize + SaltSize + KeySize || hash[0] != (byte)PasswordHashVersion.V2)
        {
            return false;
        }

        var iterations = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(1, 4));
        if (iterations <= 0)
        {
            return false;
        }

        var key = new byte[KeySize];
        Rfc2898DeriveBytes.Pbkdf2(password, hash.AsSpan(HeaderSize, SaltSize), key, iterations, HashAlgorithmName.SHA512);
        return CryptographicOperations.FixedTimeEquals(key, hash.AsSpan(HeaderSize + SaltSize));
    }
}
