using System.Text.RegularExpressions;

namespace PowerShellUniversal.Configuration;

/// <summary>Rules for the names of the SSH keys the git settings use.</summary>
public static partial class SshKeyService
{
    /// <summary>
    /// A key name starts with a letter or digit and holds only letters, digits, '.', '_' and '-',
    /// at most 64 characters, so it is safe as a file name. Throws ArgumentException otherwise.
    /// </summary>
    public static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64 || !NamePattern().IsMatch(name))
        {
            throw new ArgumentException("The key name must start with a letter or digit and contain only letters, digits, '.', '_' or '-' (at most 64 characters).", nameof(name));
        }
    }

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex NamePattern();
}
