using System;
using Microsoft.AspNetCore.Http;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// Provides request path helpers for Windows authentication routing.
/// </summary>
public static class WindowsAuthenticationUtilities
{
    /// <summary>
    /// Builds the cookie name used for Windows authentication.
    /// </summary>
    public static string GetCookieName(string? basePath, string? cookiePrefix)
    {
        var name = "windows-auth";

        if (!string.IsNullOrWhiteSpace(basePath))
        {
            // Base "/apps/psu/" with prefix "x-" yields "x-apps.psu.windows-auth". A null prefix
            // adds nothing.
            name = $"{basePath.Trim('/').Replace('/', '.')}.{name}";
        }

        return $"{cookiePrefix}{name}";
    }

    /// <summary>
    /// Determines whether the request matches a Windows authentication recovery path.
    /// </summary>
    public static bool IsRecoveryRequest(HttpRequest request, string? basePath)
    {
        // Trailing slash trimmed so "/login/" matches. A root path "/" becomes empty and matches
        // nothing.
        var localPath = GetApplicationPath(request, basePath).Value?.TrimEnd('/');

        return string.Equals(localPath, "/login", StringComparison.OrdinalIgnoreCase)
            || string.Equals(localPath, "/login-error", StringComparison.OrdinalIgnoreCase)
            || string.Equals(localPath, "/api/v1/signin/form", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines whether the request is the Windows sign-in action.
    /// </summary>
    public static bool IsWindowsSignInRequest(HttpRequest request, string? basePath)
    {
        var localPath = GetApplicationPath(request, basePath).Value?.TrimEnd('/');

        return string.Equals(localPath, "/api/v1/signin/windows", StringComparison.OrdinalIgnoreCase);
    }

    private static PathString GetApplicationPath(HttpRequest request, string? basePath)
    {
        ArgumentNullException.ThrowIfNull(request);

        var localPath = request.Path;

        // Matches whole segments only: base "/psu" strips "/psu/login" but not "/psubar/login".
        // Paths outside the base are compared unchanged.
        if (!string.IsNullOrWhiteSpace(basePath) && localPath.StartsWithSegments(new PathString(basePath.TrimEnd('/')), StringComparison.OrdinalIgnoreCase, out var strippedPath))
        {
            localPath = strippedPath;
        }

        return localPath;
    }
}
