using System.Text.RegularExpressions;

namespace PowerShellUniversal.Git;

public static partial class GitRemoteUrl
{
    public static string? RemoveCredentials(string? remote)
    {
        if (string.IsNullOrEmpty(remote))
            return remote;

        var schemeEnd = remote.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd <= 0)
            return remote;

        var authorityStart = schemeEnd + 3;
        var authorityEnd = remote.IndexOfAny(['/', '?', '#'], authorityStart);
        if (authorityEnd < 0)
            authorityEnd = remote.Length;

        var userInfoEnd = authorityEnd > authorityStart ? remote.LastIndexOf('@', authorityEnd - 1, authorityEnd - authorityStart) : -1;
        if (userInfoEnd < 0)
            return remote;

        var scheme = remote[..schemeEnd];
        var userInfo = remote[authorityStart..userInfoEnd];
        var isHttp = scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        var passwordDelimiter = userInfo.IndexOf(':');
        if (!isHttp && passwordDelimiter < 0)
            return remote;

        var userInfoSuffix = isHttp ? string.Empty : userInfo[..passwordDelimiter] + "@";
        return string.Concat(
            remote.AsSpan(0, authorityStart),
            userInfoSuffix.AsSpan(),
            remote.AsSpan(userInfoEnd + 1));
    }

    public static bool HasSameEndpoint(string? first, string? second)
    {
        return string.Equals(Endpoint(first), Endpoint(second), StringComparison.Ordinal);
    }

    private static string? Endpoint(string? remote)
    {
        if (string.IsNullOrWhiteSpace(remote))
            return null;

        var value = remote.Trim();
        if (value.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
                return value.ToLowerInvariant();

            if (uri.IsFile)
                return "local";

            var port = uri.IsDefaultPort || uri.Port < 0 ? string.Empty : ":" + uri.Port;
            return $"{uri.Scheme}://{uri.IdnHost}{port}".ToLowerInvariant();
        }

        var scpMatch = ScpRemote().Match(value);
        return scpMatch.Success
            ? $"ssh://{scpMatch.Groups["host"].Value}".ToLowerInvariant()
            : "local";
    }

    /// <summary>
    /// The host needs at least two characters, so a drive path like "C:\repo" does not match and is
    /// treated as "local".
    /// </summary>
    [GeneratedRegex(@"^(?:[^@/\\]+@)?(?<host>[^:/\\@]{2,}):", RegexOptions.CultureInvariant)]
    private static partial Regex ScpRemote();
}
