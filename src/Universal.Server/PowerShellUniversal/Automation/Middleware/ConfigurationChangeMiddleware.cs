/*
 * Decides whether a model create, update or delete should go through configuration-change
 * middleware, builds the context handed to that middleware, and labels where the triggering
 * request came from. ShouldIntercept lets a change through untouched when the item is itself a
 * PowerShellMiddleware, when the same change is already approved in the current async flow, or
 * when the pipeline has no configuration-change middleware. Approval lives in an AsyncLocal set by
 * ConfigurationChangeMiddlewareApproval.Enter. Disposing the returned scope restores the previous
 * approval, so nested scopes unwind in order. The request source comes first from a value saved in
 * HttpContext.Items by PreserveRequestSource, and otherwise from the content type and path.
 */
using System.Threading;
using Microsoft.AspNetCore.Http;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Automation.Middleware;

public static class ConfigurationChangeMiddleware
{
    /// <summary>
    /// gRPC calls whose path starts with this admin service prefix are reported as "UI" rather than
    /// "Cmdlet".
    /// </summary>
    private const string AdminGrpcPrefix = "/daldevel.powershelluniversal.admin.v1.";
    /// <summary>
    /// A private object instance is used as the Items key, so no string key used elsewhere can
    /// collide with it.
    /// </summary>
    private static readonly object RequestSourceKey = new();

    public static bool ShouldIntercept(IMiddlewarePipeline pipeline, IModel item,
        ConfigurationChangeOperation operation)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(item);
        return item is not PowerShellMiddleware &&
            !ConfigurationChangeMiddlewareApproval.IsApproved(item, operation) &&
            pipeline.HasMiddleware(MiddlewareType.ConfigurationChange);
    }

    public static ConfigurationChangeMiddlewareContext CreateContext(IHttpContextAccessor httpContextAccessor,
        ConfigurationChangeOperation operation, IModel? oldValue, IModel? newValue)
    {
        ArgumentNullException.ThrowIfNull(httpContextAccessor);
        var request = httpContextAccessor.HttpContext?.Request;
        var context = ConfigurationChangeMiddlewareContext.Create(operation, oldValue, newValue,
            ResolveRequestSource(httpContextAccessor.HttpContext),
            httpContextAccessor.HttpContext?.User.Identity?.Name);
        // With no current HttpContext there is no request, and the context keeps its default
        // cancellation token instead of the request-aborted token.
        if (request is not null)
            context.CancellationToken = request.HttpContext.RequestAborted;
        return context;
    }

    public static void PreserveRequestSource(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        // Saving "UI" here makes ResolveRequestSource return it before re-examining the request,
        // so the label survives later changes to the request.
        if (httpContext.Request.ContentType?.StartsWith("application/grpc-web",
             StringComparison.OrdinalIgnoreCase) == true)
            httpContext.Items[RequestSourceKey] = "UI";
    }

    public static string ResolveRequestSource(HttpContext? httpContext)
    {
        // A change made outside any HTTP request is labelled "System".
        if (httpContext is null)
            return "System";
        if (httpContext.Items.TryGetValue(RequestSourceKey, out var existing) && existing is string preserved)
            return preserved;

        var request = httpContext.Request;
        // grpc-web must be tested before plain gRPC, because "application/grpc-web" also starts
        // with "application/grpc".
        if (request.ContentType?.StartsWith("application/grpc-web", StringComparison.OrdinalIgnoreCase) == true)
            return "UI";
        // For example, content type "application/grpc" with path
        // "/daldevel.powershelluniversal.admin.v1.X/Y" gives "UI", while any other gRPC path gives
        // "Cmdlet".
        if (request.ContentType?.StartsWith("application/grpc", StringComparison.OrdinalIgnoreCase) == true)
            return request.Path.Value?.StartsWith(AdminGrpcPrefix, StringComparison.OrdinalIgnoreCase) == true
                ? "UI"
                : "Cmdlet";
        // Non-gRPC requests under "/api" are "API"; every other request is "UI".
        return request.Path.StartsWithSegments("/api") ? "API" : "UI";
    }
}

internal static class ConfigurationChangeMiddlewareApproval
{
    private static readonly AsyncLocal<Approval?> Current = new();

    public static bool IsApproved(IModel item, ConfigurationChangeOperation operation)
    {
        var current = Current.Value;
        // Operation, Id and the item's simple type name must all match; an approval whose
        // ResourceId is null matches no item.
        return current is not null && current.Operation == operation && current.ResourceId == item.Id &&
            string.Equals(current.ResourceType, item.GetType().Name, StringComparison.Ordinal);
    }

    public static IDisposable Enter(ConfigurationChangeMiddlewareContext context)
    {
        var previous = Current.Value;
        Current.Value = new Approval(context.ResourceType, GetResourceId(context), context.Operation);
        return new Scope(previous);
    }

    /// <summary>
    /// Reads "Id" from NewValue when it is a string-keyed dictionary, otherwise from OldValue; only
    /// long or int values are accepted, and anything else gives null.
    /// </summary>
    private static long? GetResourceId(ConfigurationChangeMiddlewareContext context)
    {
        var values = context.NewValue as IDictionary<string, object?> ?? context.OldValue as IDictionary<string, object?>;
        return values?.TryGetValue("Id", out var id) == true ? id switch
        {
            long value => value,
            int value => value,
            _ => null
        } : null;
    }

    private sealed record Approval(string ResourceType, long? ResourceId, ConfigurationChangeOperation Operation);

    private sealed class Scope(Approval? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The exchange makes only the first Dispose restore the previous approval; repeated
            // disposes do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Current.Value = previous;
        }
    }
}
