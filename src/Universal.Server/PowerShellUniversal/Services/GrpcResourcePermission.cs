using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PowerShellUniversal.Services;

/// <summary>
/// Strongly typed description of how an endpoint is authorized.
/// </summary>
/// <param name="Kind">Whether the endpoint requires a global permission or a per-resource one.</param>
/// <param name="Permission">The permission id (either a literal name or a format string).</param>
/// <param name="ResourceResolver">For <see cref="GrpcPermissionKind.Resource"/>: the resource type that resolves the id.</param>
/// <param name="FineGrainedPermissionCheck">Optional fine-grained permission check attached to the endpoint.</param>
public sealed record GrpcResourcePermission(
    GrpcPermissionKind Kind,
    string Permission,
    string? ResourceResolver = null,
    string? FineGrainedPermissionCheck = null)
{
    /// <summary>The "no permission" sentinel.</summary>
    public static GrpcResourcePermission None { get; } =
        new(GrpcPermissionKind.None, string.Empty, null, null);

    /// <summary>
    /// Renders the permission id for a resource.
    /// </summary>
    public string FormatResourcePermission(string resourceId)
    {
        ArgumentNullException.ThrowIfNull(resourceId);
        var format = Permission ?? string.Empty;
        var placeholder = format.IndexOf("{0}", StringComparison.Ordinal);
        // A prefix before "{0}" that the id already carries is not repeated. Format
        // "script:{0}:run" with id "script:a" gives "script:a:run", not "script:script:a:run". A
        // placeholder at index 0 has no prefix, and -1 (none) falls through to string.Format.
        if (placeholder > 0 && resourceId.StartsWith(format[..placeholder], StringComparison.Ordinal))
        {
            // Adding 3 skips the "{0}" token itself, keeping only the suffix.
            return string.Concat(resourceId.AsSpan(), format.AsSpan(placeholder + 3));
        }
        return string.Format(format, resourceId);
    }
}

public enum GrpcPermissionKind
{
    /// <summary>No per-handler authorization applies.</summary>
    None = 0,
    /// <summary>The endpoint requires a fixed permission (<see cref="GrpcResourcePermission.Permission"/>).</summary>
    Fixed = 1,
    /// <summary>
    /// The endpoint requires a permission for a specific resource resolved via
    /// <see cref="GrpcResourcePermission.ResourceResolver"/>.
    /// </summary>
    Resource = 2,
}
