using System.Security.Cryptography;
using System.Text;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using UniversalAutomation;

namespace Universal.Server.Services.Admin;

/// <summary>
/// What the app and intelligence administration services share: permission checks against
/// "resource/access", console editability, revisions and paging of stored models.
/// </summary>
internal sealed class AdminResourceAccess(
    IDatabase database,
    IPermissionHandler permissions,
    IConfigurationService configuration,
    IGitSyncService gitSync,
    IGitSettingsService gitSettings,
    INodeNameService nodeName)
{
    internal IDatabase Database { get; } = database;

    internal Task<bool> AuthorizedAsync(ServerCallContext context, string resource, string access) =>
        permissions.IsAuthorized(context.GetHttpContext().User, $"{resource}/{access}", null);

    internal async Task RequireAsync(ServerCallContext context, string resource, string access)
    {
        if (!await AuthorizedAsync(context, resource, access))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }
    }

    internal Task<bool> CanEditAsync() => AdminConsoleEditability.CanEditAsync(configuration, gitSync, gitSettings, nodeName, Database);

    /// <summary>Writes need an editable console and a writable item.</summary>
    internal async Task RequireEditableAsync(bool readOnly)
    {
        if (readOnly || !await CanEditAsync())
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));
        }
    }

    /// <summary>A hex SHA-256 of the stored item, which changes whenever any stored field changes.</summary>
    internal static string Revision(object item) =>
        item is null ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }))));

    /// <summary>Updates must name the revision they read; creates need none.</summary>
    internal static void CheckRevision(object existing, string expected)
    {
        if (existing is not null && !string.IsNullOrEmpty(expected) && expected != Revision(existing))
        {
            throw new RpcException(new Status(StatusCode.Aborted, "RevisionChanged"));
        }
    }

    /// <summary>A new item takes every field; an update only the masked ones ("*" for all).</summary>
    internal static bool Changes(object existing, FieldMask mask, string path) =>
        existing is null || mask is null || mask.Paths.Count == 0 || mask.Paths.Contains("*") || mask.Paths.Contains(path);

    internal static long? OptionalId(string id) => string.IsNullOrWhiteSpace(id) ? null : AdminGrpc.ParseId(id);

    /// <summary>
    /// The items matching the search (name or description), ordered by name, one page: from the
    /// page request when it is given, else from page index and size (page index counted from 0).
    /// </summary>
    internal static (List<T> Items, PageInfo Page) Paged<T>(IEnumerable<T> items, Func<T, string> name, Func<T, string> description,
        PageRequest page, int pageIndex, int pageSize, string search, bool descending)
    {
        var matches = items
            .Where(item => string.IsNullOrWhiteSpace(search)
                || (name(item) ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)
                || (description(item) ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
        matches = (descending ? matches.OrderByDescending(name, StringComparer.OrdinalIgnoreCase) : matches.OrderBy(name, StringComparer.OrdinalIgnoreCase)).ToList();
        var (offset, limit) = page is not null && (page.PageSize > 0 || !string.IsNullOrEmpty(page.ContinuationToken))
            ? AdminGrpc.Page(page)
            : (Math.Max(0, pageIndex) * (pageSize > 0 ? Math.Min(pageSize, AdminGrpc.MaximumPageSize) : 50), pageSize > 0 ? Math.Min(pageSize, AdminGrpc.MaximumPageSize) : 50);
        return (matches.Skip(offset).Take(limit).ToList(), new PageInfo
        {
            TotalCount = matches.Count,
            TotalCountIsExact = true,
            ContinuationToken = offset + limit < matches.Count ? (offset + limit).ToString() : ""
        });
    }
}
