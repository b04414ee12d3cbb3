/*
 * Shared helpers for the admin gRPC services. They turn tags into style messages, build
 * RpcExceptions with fixed status codes, and parse positive ids. They also turn an optional
 * PageRequest into an offset and limit, and convert a DateTime to a protobuf Timestamp.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Universal.Server.Services.Admin;

internal static class AdminGrpc
{
    internal const int MaximumPageSize = 200;
    internal const int MaximumOutputRecords = 500;
    /// <summary>
    /// Four MiB (4,194,304 bytes). AdminGrpcServiceRegistry uses it as the receive and send message
    /// limit.
    /// </summary>
    internal const long MaximumMessageBytes = 4 * 1024 * 1024;

    internal static IEnumerable<VariableTagStyle> TagStyles(IEnumerable<PowerShellUniversal.Tag> tags)
    {
        // Tags with blank names are dropped. Null colors become empty strings, and an icon that
        // AdminMenuIcons cannot resolve gets an empty path.
        return tags.Where(tag => !string.IsNullOrWhiteSpace(tag.Name)).Select(tag =>
            new VariableTagStyle
            {
                Name = tag.Name,
                Color = tag.Color ?? "",
                FontColor = tag.FontColor ?? "",
                IconPath = AdminMenuIcons.TryGetPath(tag.Icon, out var iconPath) ? iconPath : "",
            });
    }

    /// <summary>
    /// The default message is the constant's name, so callers get the text "RequiredFields".
    /// </summary>
    internal static RpcException Invalid(string message = nameof(AdminMessageIds.RequiredFields))
    {
        return new RpcException(new Status(StatusCode.InvalidArgument, message));
    }

    internal static RpcException NotFound(string resource)
    {
        return new RpcException(new Status(StatusCode.NotFound, $"{resource} was not found."));
    }

    internal static RpcException Unimplemented(string method)
    {
        return new RpcException(new Status(StatusCode.Unimplemented, $"{method} is not implemented by this server."));
    }

    internal static long ParseId(string value, string field = "id")
    {
        // Non-numeric, zero and negative values are all rejected; for example, "0" gives "id must
        // be a positive integer.".
        if (!long.TryParse(value, out var id) || id <= 0)
        {
            throw Invalid($"{field} must be a positive integer.");
        }

        return id;
    }

    internal static (int Offset, int Limit) Page(PageRequest? page)
    {
        var limit = page?.PageSize ?? 0;
        // A missing page or a size of 0 or less gives 50, and larger sizes are capped, so 500
        // becomes 200.
        limit = limit <= 0 ? 50 : Math.Min(limit, MaximumPageSize);

        var offset = 0;
        // The token is a decimal offset. An empty or missing token means 0, and "abc" fails here.
        if (!string.IsNullOrEmpty(page?.ContinuationToken) && !int.TryParse(page.ContinuationToken, out offset))
        {
            throw Invalid("continuation_token is invalid.");
        }

        // A token such as "-5" parses, but it is rejected here.
        if (offset < 0)
        {
            throw Invalid("continuation_token is invalid.");
        }

        return (offset, limit);
    }

    internal static Timestamp? Timestamp(DateTime value)
    {
        // An unset DateTime maps to null instead of a timestamp at year one.
        if (value == default)
        {
            return null;
        }

        // FromDateTime needs UTC kind, so Local and Unspecified values are converted first.
        return Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(
            value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime());
    }
}
