/*
 * Shared helpers for the admin gRPC services: fixed size limits, factories for RpcException values
 * with InvalidArgument, NotFound or Unimplemented status, and parsers for ids and paging input
 * that throw the InvalidArgument form on bad values.
 */
using System;
using Grpc.Core;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace Universal.Server.Services.Admin;

internal static class AdminGrpc
{
    internal const int MaximumPageSize = 200;
    internal const int MaximumOutputRecords = 500;
    internal const long MaximumMessageBytes = 4L * 1024 * 1024;

    internal static RpcException Invalid(string message) => new(new Status(StatusCode.InvalidArgument, message));
    internal static RpcException NotFound(string resource) => new(new Status(StatusCode.NotFound, resource + " was not found."));
    internal static RpcException Unimplemented(string method) => new(new Status(StatusCode.Unimplemented, method + " is not implemented by this server."));

    internal static long ParseId(string value, string field = "id")
    {
        // Zero and negative numbers are rejected along with non-numeric text, so "0" and "-3" fail
        // just like "abc".
        if (!long.TryParse(value, out var result) || result <= 0)
            throw Invalid(field + " must be a positive integer.");
        return result;
    }

    internal static (int Offset, int PageSize) Page(Daldevel.PowerShellUniversal.Admin.V1.PageRequest? page)
    {
        var size = page?.PageSize ?? 0;
        // A missing request or a size of zero or less becomes 50, and larger sizes are clamped, so
        // 1000 becomes 200.
        size = size <= 0 ? 50 : Math.Min(size, MaximumPageSize);
        var offset = 0;
        // The continuation token is a plain row offset written as decimal text; an absent or empty
        // token means offset 0, while "-1" or "x" throws.
        if (!string.IsNullOrEmpty(page?.ContinuationToken) && (!int.TryParse(page.ContinuationToken, out offset) || offset < 0))
            throw Invalid("continuation_token is invalid.");
        return (offset, size);
    }

    internal static Timestamp? Timestamp(DateTime value)
        => value == default ? null : Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime());
}
