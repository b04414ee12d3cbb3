/*
 * Stores secrets as generic Windows Credential Manager entries through P/Invoke into advapi32, and
 * does nothing on other platforms. A secret name maps to the target "PowerShellUniversal:" + name.
 * Reads fall back to a "ps:" target whose blob is decoded according to its Comment marker, and
 * deletes remove both targets. Writes store the CLIXML of SecretValueSerializer.Normalize(value)
 * as UTF-16 with local-machine persistence. Import enumerates both prefixes and merges them by
 * name, ignoring case. Native buffers are released with CredFree in finally blocks. ErrorNotFound
 * is treated as "no entry", and any other Win32 error throws Win32Exception.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace PowerShellUniversal.Secrets;

internal sealed class CredManVault : ISecretVaultProvider
{
    private const string CredentialManagerTargetPrefix = "PowerShellUniversal:";
    private const string LegacyCredentialManagerTargetPrefix = "ps:";
    private const string LegacyStringType = "StringType";
    private const string LegacyCredentialType = "CredentialType";

    private const int CredentialTypeGeneric = 1; // CRED_TYPE_GENERIC
    private const int CredentialPersistLocalMachine = 2; // CRED_PERSIST_LOCAL_MACHINE
    /// <summary>
    /// CredRead, CredEnumerate and CredDelete report this when no entry matches, and each caller
    /// here treats it as an empty result rather than a failure.
    /// </summary>
    private const int ErrorNotFound = 1168;

    // https://docs.microsoft.com/en-us/windows/win32/api/wincred/nf-wincred-credreadw
    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerate", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, int flags, out int count, out IntPtr credentialsPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>
    /// Mirrors the native CREDENTIALW layout field for field, so the field order and types must not
    /// change. LastWritten holds the 64-bit FILETIME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public int Flags;
        public int Type;
        public string? TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    public bool Supported
    {
        get
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }
    }

    public bool CanHandle(string vaultName)
    {
        // The vaultName arguments of the other methods are never consulted, because every call
        // goes to the one machine store.
        return VaultNames.Resolve(vaultName) == "Windows Credential Manager";
    }

    public IEnumerable<Vault> GetVaults()
    {
        if (!Supported)
        {
            return Array.Empty<Vault>();
        }

        return new[] { new Vault() { Name = "Windows Credential Manager", ModuleName = "Credential Manager" } };
    }

    public IEnumerable<Variable> ImportSecrets()
    {
        if (!Supported)
        {
            return Array.Empty<Variable>();
        }

        // The projection is deferred, so DetermineSecretType runs as the caller iterates. It costs
        // one extra native read per entry that has no stored type.
        return Enumerate()
            .Select<CredentialSecretInfo, Variable>(secret => new Variable()
            {
                Name = secret.Name,
                Vault = "Windows Credential Manager",
                Type = string.IsNullOrWhiteSpace(secret.Type) ? DetermineSecretType(secret.Name) : secret.Type,
                Secret = true
            });
    }

    public bool SecretExists(string vaultName, string name)
    {
        // The && short-circuits, so no native call is made on other platforms.
        return Supported && Read(name) != null;
    }

    public T? GetSecret<T>(string vaultName, string name, IDatabaseTransaction? tx = null)
    {
        if (!Supported)
        {
            return default;
        }

        var secret = Read(name);
        return secret == null ? default : SecretValueSerializer.Deserialize<T>(secret);
    }

    public bool SetSecret(string vaultName, string name, object? value, IDatabaseTransaction? tx = null)
    {
        if (!Supported)
        {
            return false;
        }

        var entryValue = PSSerializer.Serialize(SecretValueSerializer.Normalize(value));
        // Write throws on a native failure, and nothing here catches it, so true means the entry
        // was written.
        Write(name, entryValue);
        return true;
    }

    public void DeleteSecret(string vaultName, string name)
    {
        if (!Supported)
        {
            return;
        }

        Delete(name);
    }

    private static string? Read(string name)
    {
        // The prefixed target wins; the "ps:" target is read only when the prefixed one is not
        // found.
        if (!TryRead(GetTargetName(name), useLegacyFormat: false, out var secret))
        {
            TryRead(LegacyCredentialManagerTargetPrefix + name, useLegacyFormat: true, out secret);
        }

        return secret;
    }

    private static string DetermineSecretType(string name)
    {
        var secret = Read(name);
        if (secret == null)
        {
            return typeof(string).FullName!;
        }

        // Types a secret that has no stored metadata. A deserialized PSObject with both UserName
        // and Password properties is reported as PSCredential; anything else, including a missing
        // entry, is reported as string.
        var deserialized = SecretValueSerializer.Deserialize<object?>(secret);
        if (deserialized is PSObject psObject && psObject.Properties["UserName"] != null && psObject.Properties["Password"] != null)
        {
            return typeof(PSCredential).FullName!;
        }

        return typeof(string).FullName!;
    }

    private static void Write(string name, string secret)
    {
        // The byte array is used only for its length. UTF-16 uses two bytes per char, so "abc"
        // gives a size of 6, which excludes the terminator that StringToCoTaskMemUni appends.
        var blob = Encoding.Unicode.GetBytes(secret);
        var credential = new NativeCredential()
        {
            Type = CredentialTypeGeneric,
            TargetName = GetTargetName(name),
            CredentialBlob = Marshal.StringToCoTaskMemUni(secret),
            CredentialBlobSize = blob.Length,
            Persist = CredentialPersistLocalMachine
        };

        try
        {
            if (!CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            // The unmanaged copy of the secret is zeroed before it is freed, even when CredWrite
            // fails.
            Marshal.ZeroFreeCoTaskMemUnicode(credential.CredentialBlob);
        }
    }

    private static void Delete(string name)
    {
        // Both targets are removed, and each ignores not-found, so deleting a name held under only
        // one prefix still succeeds.
        DeleteTarget(GetTargetName(name));
        DeleteTarget(LegacyCredentialManagerTargetPrefix + name);
    }

    private static IEnumerable<CredentialSecretInfo> Enumerate()
    {
        var secrets = new Dictionary<string, CredentialSecretInfo>(StringComparer.OrdinalIgnoreCase);
        // The order matters: the prefixed entries go in first, and the "ps:" pass adds only names
        // that are not already present.
        AddEnumeratedSecrets(secrets, CredentialManagerTargetPrefix, preserveLegacyTypeMetadata: false);
        AddEnumeratedSecrets(secrets, LegacyCredentialManagerTargetPrefix, preserveLegacyTypeMetadata: true);
        return secrets.Values;
    }

    private static void AddEnumeratedSecrets(IDictionary<string, CredentialSecretInfo> secrets, string targetPrefix, bool preserveLegacyTypeMetadata)
    {
        // The trailing "*" makes CredEnumerate return every target that starts with the prefix.
        if (!CredEnumerate(targetPrefix + "*", 0, out var count, out var credentials))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound)
            {
                return;
            }

            throw new Win32Exception(error);
        }

        try
        {
            for (var i = 0; i < count; i++)
            {
                // The returned buffer is an array of count pointers, so entry i is read at offset
                // i * IntPtr.Size.
                var credentialPtr = Marshal.ReadIntPtr(credentials, i * IntPtr.Size);
                var credential = Marshal.PtrToStructure<NativeCredential>(credentialPtr);
                if (credential.TargetName!.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var name = credential.TargetName!.Substring(targetPrefix.Length);
                    // Only "ps:" entries carry type metadata, taken from Comment. StringType maps
                    // to string and CredentialType maps to PSCredential; any other comment leaves
                    // the type null, so it is resolved later by DetermineSecretType.
                    var type = !preserveLegacyTypeMetadata ? null
                        : string.Equals(credential.Comment, LegacyStringType, StringComparison.Ordinal) ? typeof(string).FullName
                        : string.Equals(credential.Comment, LegacyCredentialType, StringComparison.Ordinal) ? typeof(PSCredential).FullName
                        : null;
                    if (!preserveLegacyTypeMetadata || !secrets.ContainsKey(name))
                    {
                        secrets[name] = new CredentialSecretInfo(name, type);
                    }
                }
            }
        }
        finally
        {
            CredFree(credentials);
        }
    }

    private static bool TryRead(string targetName, bool useLegacyFormat, out string? secret)
    {
        secret = null;
        if (!CredRead(targetName, CredentialTypeGeneric, 0, out var credentialPtr))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound)
            {
                return false;
            }

            throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(credentialPtr);
            if (useLegacyFormat)
            {
                secret = ReadLegacySecret(credential);
            }
            else
            {
                // CredentialBlobSize is in bytes, so it is halved to get a UTF-16 char count; 6
                // bytes read as 3 chars.
                secret = Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
            }

            return true;
        }
        finally
        {
            CredFree(credentialPtr);
        }
    }

    private static string? ReadLegacySecret(NativeCredential credential)
    {
        // An empty or absent blob yields null, yet TryRead still reports the entry as found.
        if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize <= 0)
        {
            return null;
        }

        var blob = new byte[credential.CredentialBlobSize];
        Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);

        if (string.Equals(credential.Comment, LegacyStringType, StringComparison.Ordinal))
        {
            return Encoding.UTF8.GetString(blob);
        }

        // A blob that has the CredentialType comment but fails to parse falls through to plain
        // UTF-8 below.
        if (string.Equals(credential.Comment, LegacyCredentialType, StringComparison.Ordinal) && TryReadLegacyCredential(blob, out var secretCredential))
        {
            // The credential is re-serialized to CLIXML so callers see the same format that Write
            // produces.
            return PSSerializer.Serialize(SecretValueSerializer.Normalize(secretCredential));
        }

        return Encoding.UTF8.GetString(blob);
    }

    private static bool TryReadLegacyCredential(byte[] blob, out PSCredential? credential)
    {
        credential = null;
        // The layout is a 4-byte Int32 giving the offset where the user name ends, then the UTF-8
        // user name, then the password in UTF-16. For example, a header value of 9 puts the user
        // name in bytes 4 to 8 and the password from byte 9 on.
        if (blob.Length < 4)
        {
            return false;
        }

        var userNameLength = BitConverter.ToInt32(blob, 0);
        if (userNameLength < 4 || userNameLength > blob.Length)
        {
            return false;
        }

        var userName = Encoding.UTF8.GetString(blob, 4, userNameLength - 4);
        var secureString = new SecureString();
        // The password is read as little-endian byte pairs, with the low byte first; a trailing
        // odd byte is dropped.
        for (var offset = userNameLength; offset + 1 < blob.Length; offset += 2)
        {
            var value = (char)(blob[offset + 1] * 256 + blob[offset]);
            secureString.AppendChar(value);
        }

        secureString.MakeReadOnly();
        credential = new PSCredential(userName, secureString);
        return true;
    }

    private static void DeleteTarget(string targetName)
    {
        if (!CredDelete(targetName, CredentialTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound)
            {
                throw new Win32Exception(error);
            }
        }
    }

    private static string GetTargetName(string name)
    {
        return CredentialManagerTargetPrefix + name;
    }

    /// <summary>
    /// Type is null when the enumerated entry carried no recognized type marker.
    /// </summary>
    private sealed record CredentialSecretInfo(string Name, string? Type);
}
