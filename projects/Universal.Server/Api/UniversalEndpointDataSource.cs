using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using Universal.Server.Utilities;
using UniversalAutomation;
using HttpEndpoint = Microsoft.AspNetCore.Http.Endpoint;

namespace Universal.Server.Services;

/// <summary>
/// The routes of the REST API endpoints ("/hello/:name" becomes "/hello/{name}", with the
/// endpoint's methods) and of the published folders (their request path and every file below
/// it), and of the running apps (their base URL and every path below it). Endpoints with a regular expression URL are matched by RegexApiMiddleware instead. The
/// routes are rebuilt when NotifyChange is called, once per DeferChanges block.
/// </summary>
public class UniversalEndpointDataSource : EndpointDataSource, IUniversalEndpointDataSource
{
    private readonly IServiceProvider _services;
    private readonly object _lock = new();
    private CancellationTokenSource _changed = new();
    private IReadOnlyList<HttpEndpoint> _endpoints;
    private int _deferred;
    private bool _pending;

    public UniversalEndpointDataSource(IServiceProvider services)
    {
        _services = services;
    }

    public override IReadOnlyList<HttpEndpoint> Endpoints
    {
        get
        {
            lock (_lock)
            {
                return _endpoints ??= BuildEndpoints();
            }
        }
    }

    public override IChangeToken GetChangeToken()
    {
        lock (_lock)
        {
            return new CancellationChangeToken(_changed.Token);
        }
    }

    public IDisposable DeferChanges()
    {
        Interlocked.Increment(ref _deferred);
        return new Deferral(this);
    }

    public void NotifyChange()
    {
        if (Volatile.Read(ref _deferred) > 0)
        {
            _pending = true;
            return;
        }

        CancellationTokenSource previous;
        lock (_lock)
        {
            _endpoints = null;
            previous = _changed;
            _changed = new CancellationTokenSource();
        }

        previous.Cancel();
    }

    private IReadOnlyList<HttpEndpoint> BuildEndpoints()
    {
        var endpoints = new List<HttpEndpoint>();
        var apiService = _services.GetRequiredService<IApiService>();
        foreach (var endpoint in apiService.GetRegisteredEndpoints().Where(m => !m.UsesRegexPattern && !m.Disabled && !string.IsNullOrEmpty(m.Url)))
        {
            var pattern = "/" + string.Join("/", endpoint.GetParts().Select(m => m.IsVariable ? "{" + m.Value + "}" : m.Value));
            var builder = new RouteEndpointBuilder(context => apiService.ExecuteAsync(context, endpoint,
                context.Request.RouteValues.ToDictionary(m => m.Key, m => m.Value?.ToString())), RoutePatternFactory.Parse(pattern), 0)
            {
                DisplayName = "API " + endpoint
            };
            if (endpoint.Method?.Count > 0)
                builder.Metadata.Add(new HttpMethodMetadata(endpoint.Method));
            builder.Metadata.Add(endpoint);
            endpoints.Add(builder.Build());
        }

        using var scope = _services.CreateScope();
        foreach (var folder in scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<PublishedFolder>().ToArray().Where(m => !string.IsNullOrEmpty(m.RequestPath)))
        {
            var requestPath = "/" + folder.RequestPath.Trim('/');
            foreach (var pattern in new[] { requestPath, requestPath + "/{**path}" })
            {
                var builder = new RouteEndpointBuilder(context => ServeFileAsync(context, folder), RoutePatternFactory.Parse(pattern), 0)
                {
                    DisplayName = "Published folder " + folder.Name
                };
                builder.Metadata.Add(new HttpMethodMetadata(new[] { HttpMethods.Get, HttpMethods.Head }));
                endpoints.Add(builder.Build());
            }
        }

        // The running apps at their base URLs.
        foreach (var dashboard in _services.GetService<UniversalDashboard.Interfaces.IDashboardManager>()?.GetRunningDashboards() ?? Array.Empty<Dashboard>())
            endpoints.AddRange(Universal.Server.Apps.AppRequestHandler.CreateEndpoints(dashboard));

        return endpoints;
    }

    /// <summary>
    /// Sends the file at the request's path below the folder, or a default document of a
    /// directory; 404 for anything else or a path that leaves the folder.
    /// </summary>
    private static async Task ServeFileAsync(HttpContext context, PublishedFolder folder)
    {
        var status = await ApiService.AuthorizeAsync(context, folder.Authentication, folder.Role);
        if (status != 0)
        {
            context.Response.StatusCode = status;
            return;
        }

        var root = PublishedFolderFiles.GetRoot(folder, context.RequestServices.GetRequiredService<PowerShellUniversal.IConfigurationService>());
        var relative = context.Request.RouteValues["path"]?.ToString() ?? string.Empty;
        if (!FileSystemPathUtilities.TryResolveContainedFileSystemPath(root, relative, out var path) || path is null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (Directory.Exists(path))
        {
            path = (folder.DefaultDocument ?? new List<string>()).Select(m => Path.Combine(path, m)).FirstOrDefault(File.Exists);
        }

        if (path == null || !File.Exists(path))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.ContentType = new FileExtensionContentTypeProvider().TryGetContentType(path, out var contentType) ? contentType : "application/octet-stream";
        await context.Response.SendFileAsync(path);
    }

    private sealed class Deferral : IDisposable
    {
        private readonly UniversalEndpointDataSource _source;
        private int _disposed;

        public Deferral(UniversalEndpointDataSource source) => _source = source;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            if (Interlocked.Decrement(ref _source._deferred) == 0 && _source._pending)
            {
                _source._pending = false;
                _source.NotifyChange();
            }
        }
    }
}
