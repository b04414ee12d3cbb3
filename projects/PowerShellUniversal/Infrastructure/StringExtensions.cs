using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace PowerShellUniversal;

/// <summary>
/// String and SecureString helpers. The comparisons are ordinal and ignore case; a null string
/// matches nothing.
/// </summary>
public static class StringExtensions
{
    public static bool EqualsIgnoreCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    public static bool StartsWithIgnoreCase(this string value, string prefix) => value != null && prefix != null && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    public static bool EndsWithIgnoreCase(this string value, string suffix) => value != null && suffix != null && value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);

    public static bool ContainsIgnoreCase(this string value, string part) => value != null && part != null && value.Contains(part, StringComparison.OrdinalIgnoreCase);

    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);

    /// <summary>
    /// Puts a space before each capital that follows a lower-case letter or digit ("FirstName" is
    /// "First Name"), for names shown to users.
    /// </summary>
    public static string SplitOnCamelCase(this string value) => value == null ? null : System.Text.RegularExpressions.Regex.Replace(value, "(?<=[a-z0-9])(?=[A-Z])", " ");

    /// <summary>
    /// Uses the platform's directory separator throughout and drops a trailing separator (but
    /// keeps a root such as "/"). Null stays null.
    /// </summary>
    public static string NormalizePath(this string path)
    {
        if (path == null)
        {
            return null;
        }

        path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        return Path.TrimEndingDirectorySeparator(path);
    }

    /// <summary>
    /// True when two script paths name the same file: either separator, a leading separator and
    /// case make no difference. A null path matches nothing.
    /// </summary>
    public static bool MatchesPath(this string path, string other) => path != null && other != null
        && path.NormalizePath().TrimStart(Path.DirectorySeparatorChar).EqualsIgnoreCase(other.NormalizePath().TrimStart(Path.DirectorySeparatorChar));

    /// <summary>
    /// Copies the string into a read-only SecureString. Null stays null.
    /// </summary>
    public static SecureString ToSecureString(this string value)
    {
        if (value == null)
        {
            return null;
        }

        var secureString = new SecureString();
        foreach (var c in value)
        {
            secureString.AppendChar(c);
        }
        secureString.MakeReadOnly();
        return secureString;
    }

    /// <summary>
    /// Copies a SecureString back into a plain string. The unmanaged copy is zeroed and freed.
    /// Null stays null.
    /// </summary>
    public static string FromSecureString(this SecureString value)
    {
        if (value == null)
        {
            return null;
        }

        var valuePtr = IntPtr.Zero;
        try
        {
            valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
            return Marshal.PtrToStringUni(valuePtr);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
        }
    }
}
