using System;
using System.Buffers.Binary;
using System.IO;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Parses the <c>MSDS-MANAGEDPASSWORD_BLOB</c> structure returned for the
/// <c>msDS-ManagedPassword</c> attribute of a group managed service account.
/// </summary>
internal static class ManagedPasswordBlob
{
    private const int HeaderLength = 16;
    private const ushort SupportedVersion = 1;

    /// <summary>
    /// Parses the blob, returning the account's current password with its NUL terminator removed.
    /// </summary>
    /// <remarks>
    /// The returned buffer holds cleartext and the caller is responsible for clearing it once it
    /// is no longer required.
    /// </remarks>
    public static char[] ReadCurrentPassword(ReadOnlySpan<byte> blob)
    {
        // The header holds the version and the three 16-bit offsets read below, so anything
        // shorter than 16 bytes cannot be parsed.
        if (blob.Length < HeaderLength)
        {
            throw new InvalidDataException("The managed password blob is truncated.");
        }

        var version = BinaryPrimitives.ReadUInt16LittleEndian(blob);
        if (version != SupportedVersion)
        {
            throw new InvalidDataException($"The managed password blob version {version} is not supported.");
        }

        // The offsets are little-endian UInt16 values at bytes 8, 10 and 12, each measured from
        // the start of the blob.
        var currentPasswordOffset = BinaryPrimitives.ReadUInt16LittleEndian(blob.Slice(8));
        var currentPasswordEndOffset = BinaryPrimitives.ReadUInt16LittleEndian(blob.Slice(10));
        var previousPasswordEndOffset = BinaryPrimitives.ReadUInt16LittleEndian(blob.Slice(12));

        // The current password runs up to the start of the previous one. When there is no
        // previous password the current one is instead delimited by the next offset in the
        // header.
        var endOffset = currentPasswordEndOffset != 0 ? currentPasswordEndOffset : previousPasswordEndOffset;
        // The region must start after the header, end inside the blob and hold whole UTF-16 code
        // units. For example, offsets 16 and 274 give 258 bytes, which is 129 code units.
        if (currentPasswordOffset < HeaderLength || endOffset <= currentPasswordOffset || endOffset > blob.Length || (endOffset - currentPasswordOffset) % 2 != 0)
        {
            throw new InvalidDataException("The managed password blob has invalid offsets.");
        }

        var region = blob.Slice(currentPasswordOffset, endOffset - currentPasswordOffset);
        var codeUnits = region.Length / 2;

        // Trim trailing NULs from the end of the region so that no NUL characters remain from
        // the NUL termination and any padding.
        var length = codeUnits;
        while (length > 0 && ReadCodeUnit(region, length - 1) == 0)
        {
            length--;
        }

        // At least one trailing NUL must have been trimmed, so a region without a terminator is
        // rejected rather than read as a full password.
        if (length == codeUnits)
        {
            throw new InvalidDataException("The managed password is not NUL-terminated.");
        }

        if (length == 0)
        {
            throw new InvalidDataException("The managed password is empty.");
        }

        var password = new char[length];
        for (var i = 0; i < length; i++)
        {
            var codeUnit = ReadCodeUnit(region, i);
            // Only trailing NULs were trimmed, so an inner NUL would cut the password short at the
            // native API. The partly filled buffer is cleared before throwing.
            if (codeUnit == 0)
            {
                Array.Clear(password);
                throw new InvalidDataException("The managed password contains an embedded NUL character and cannot be used with the Windows logon API.");
            }

            password[i] = codeUnit;
        }

        return password;
    }

    private static char ReadCodeUnit(ReadOnlySpan<byte> region, int index)
    {
        return (char)BinaryPrimitives.ReadUInt16LittleEndian(region.Slice(index * 2));
    }
}
