/*
 * Decides per request whether to answer with the WebAssembly admin console page or hand the
 * request to the next middleware. The page is considered only for GET or HEAD, when the host
 * offers it and has files. Portal widget and page paths also need an Avalonia-typed database
 * record. Other paths need the `/_Host` endpoint under `/admin`, an authenticated user, no opt-out
 * query, the custom-apps setting not set to "true", and identity settings that select this
 * console.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using PowerShellUniversal;
using UniversalAutomation;

namespace Universal.Server.Middleware;

internal sealed class AdminConsoleSelectionMiddleware
{
    private readonly RequestDelegate next;
    private readonly WasmAdminConsoleHost host;

    /// <summary>
    /// A request carrying `?console=blazor`, matched case-insensitively, always falls through to
    /// the classic console.
    /// </summary>
    internal const string ClassicConsoleQuery = "console";
    internal const string ClassicConsoleValue = "blazor";
    private const string BlazorHostPage = "/_Host";
    private const string BlazorPortalHostPage = "/_PortalHost";

    public AdminConsoleSelectionMiddleware(
        RequestDelegate next,
        WasmAdminConsoleHost host)
    {
        this.next = next;
        this.host = host;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A null `Files` short-circuits the check, so no database or identity lookups run.
        if (host.Files is { } files && await ShouldServeAsync(context).ConfigureAwait(false))
        {
            await WasmAdminConsolePage.WriteAsync(context, files).ConfigureAwait(false);
            return;
        }

        await next(context).ConfigureAwait(false);
    }

    private async Task<bool> ShouldServeAsync(HttpContext context)
    {
        var request = context.Request;

        if (!host.Offered ||
            (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method)))
        {
            return false;
        }

        // This block can only reject the request; a widget that exists still has to pass the
        // endpoint checks below.
        if (request.Path.StartsWithSegments("/admin/portal/widgets", StringComparison.OrdinalIgnoreCase) &&
            request.RouteValues.TryGetValue("name", out var widgetNameValue))
        {
            // A null route value becomes an empty name, which only matches a widget whose name is
            // empty.
            var widgetName = widgetNameValue?.ToString() ?? "";
            var database = context.RequestServices.GetRequiredService<IDatabase>();
            var hasWidget = database.Get<PortalComponent>().Any(widget =>
                widget.Type == PortalContentType.Avalonia &&
                string.Equals(widget.Name, widgetName, StringComparison.OrdinalIgnoreCase));

            if (!hasWidget)
            {
                return false;
            }
        }

        var endpoint = context.GetEndpoint()?.Metadata.GetMetadata<PageActionDescriptor>();
        // `pagePath` gets the remainder: "/portal/pages/Home" yields "/Home", which is trimmed to
        // "Home" before the lookup.
        if (request.Path.StartsWithSegments("/portal/pages", out var pagePath))
        {
            if (endpoint?.ViewEnginePath != BlazorPortalHostPage)
            {
                return false;
            }

            var pageName = pagePath.Value?.TrimStart('/') ?? "";
            var database = context.RequestServices.GetRequiredService<IDatabase>();
            return database.Get<PortalPage>().Any(page =>
                page.Type == PortalContentType.Avalonia &&
                string.Equals(page.Name, pageName, StringComparison.OrdinalIgnoreCase));
        }

        // Any one of these conditions is enough to reject the request.
        if (endpoint?.ViewEnginePath != BlazorHostPage ||
            context.User.Identity?.IsAuthenticated != true ||
            string.Equals(request.Query[ClassicConsoleQuery], ClassicConsoleValue, StringComparison.OrdinalIgnoreCase) ||
            !request.Path.StartsWithSegments("/admin", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var configurationService = context.RequestServices.GetRequiredService<IConfigurationService>();
        if (configurationService.GetSetting(ConfigurationSetting.CustomAppsUrl) == "true")
        {
            return false;
        }

        var identityService = context.RequestServices.GetRequiredService<IIdentityService>();
        var identity = await identityService.GetIdentityAsync().ConfigureAwait(false);

        // With no resolved identity the page is not served.
        return identity is not null && host.IsSelected(identityService.GetIdentitySettings(identity));
    }
}
