using System.Collections.Concurrent;
using System.Management.Automation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using UniversalAutomation;
using Endpoint = PowerShellUniversal.Endpoint;
using IApiProxy = PowerShellUniversal.IApiProxy;

namespace Universal.Server.Services;

/// <summary>
/// The server's endpoint registry. Each endpoint runs in its environment's API proxy: in process
/// (ApiIntegrated) for the Integrated environment, else in a host child started in --api mode
/// (ApiGrpc). The environment is the endpoint's own, else the settings' API environment, else the
/// default one. A request is checked for sign-in and roles, turned into an ApiRequest (route and
/// query values as parameters; $Body, $RemoteIpAddress... as variables), run by the proxy, and its
/// ApiResponse written back.
/// At start every stored endpoint is registered (the configuration only hands on the ones it
/// changes); at stop the environments' processes end.
/// </summary>
[Service(typeof(IApiService), ServiceLifetime.Singleton)]
public class ApiService : IApiService, Microsoft.Extensions.Hosting.IHostedService
{
    private static readonly string[] SignInSchemes = { "Bearer", "Cookies", "PSU" };

    private readonly IServiceProvider _services;
    private readonly ILogger<ApiService> _logger;
    private readonly ConcurrentDictionary<long, Endpoint> _endpoints = new();
    private readonly ConcurrentDictionary<string, IApiProxy> _proxies = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _proxyLock = new(1, 1);
    private readonly ConcurrentDictionary<long, Guid> _csharpFunctions = new();

    public ApiService(IServiceProvider services, ILogger<ApiService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task AddEndpointAsync(Endpoint endpoint)
    {
        _endpoints[endpoint.Id] = endpoint;
        _csharpFunctions.TryRemove(endpoint.Id, out _);
        if (IsCSharp(endpoint))
        {
            // A C# endpoint (experimental) is compiled in the server and runs there, not in a proxy.
            using var scope = _services.CreateScope();
            _csharpFunctions[endpoint.Id] = _services.GetRequiredService<CSharpExecutionService>().CompileFunction(FunctionType.Api, scope.ServiceProvider.GetRequiredService<PowerShellUniversal.Platform.IPathService>().GetEndpointPath(endpoint));
            _services.GetRequiredService<IUniversalEndpointDataSource>().NotifyChange();
            return;
        }

        var proxy = await GetProxyAsync(endpoint);
        await proxy.RemoveEndpointAsync(endpoint);
        await proxy.AddEndpointAsync(endpoint);
        _services.GetRequiredService<IUniversalEndpointDataSource>().NotifyChange();
    }

    public async Task RemoveEndpointAsync(Endpoint endpoint)
    {
        var stored = _endpoints.Values.FirstOrDefault(m => m.Id == endpoint.Id || (endpoint.Id == 0 && m.Equals(endpoint)));
        if (stored == null)
            return;

        _endpoints.TryRemove(stored.Id, out _);
        _csharpFunctions.TryRemove(stored.Id, out _);
        if (_proxies.TryGetValue(GetEnvironmentName(stored), out var proxy))
            await proxy.RemoveEndpointAsync(stored);
        _services.GetRequiredService<IUniversalEndpointDataSource>().NotifyChange();
    }

    async Task Microsoft.Extensions.Hosting.IHostedService.StartAsync(CancellationToken cancellationToken)
    {
        using var scope = _services.CreateScope();
        foreach (var endpoint in scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Endpoint>().ToArray().Where(m => !_endpoints.ContainsKey(m.Id)))
        {
            try
            {
                await AddEndpointAsync(endpoint);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "The endpoint {Endpoint} could not be registered.", endpoint);
            }
        }
    }

    Task Microsoft.Extensions.Hosting.IHostedService.StopAsync(CancellationToken cancellationToken) => StopAsync();

    public Endpoint GetEndpoint(long id) => _endpoints.TryGetValue(id, out var endpoint) ? endpoint : null;

    public IReadOnlyList<Endpoint> GetRegisteredEndpoints() => _endpoints.Values.ToList();

    public Endpoint GetRegexEndpointByUrl(string url, string method, Dictionary<string, string> matchedVariables)
    {
        foreach (var endpoint in _endpoints.Values.Where(m => m.UsesRegexPattern && !m.Disabled && AcceptsMethod(m, method)))
        {
            var match = endpoint.GetRegex().Match(url);
            if (!match.Success)
                continue;

            foreach (var group in endpoint.GetRegex().GetGroupNames().Where(m => !int.TryParse(m, out _)))
            {
                if (match.Groups[group].Success)
                    matchedVariables[group] = match.Groups[group].Value;
            }

            return endpoint;
        }

        return null;
    }

    public Task ExecuteAsync(HttpContext httpContext, Endpoint endpoint) => ExecuteAsync(httpContext, endpoint, new Dictionary<string, string>());

    public async Task ExecuteAsync(HttpContext httpContext, Endpoint endpoint, Dictionary<string, string> matchedVariables)
    {
        var status = await AuthorizeAsync(httpContext, endpoint.Authentication, endpoint.Role);
        if (status != 0)
        {
            httpContext.Response.StatusCode = status;
            return;
        }

        var request = await CreateRequestAsync(httpContext, endpoint, matchedVariables);
        var response = await ExecuteInternalAsync(httpContext, request);
        await WriteResponseAsync(httpContext, response);
    }

    public ValueTask<ApiResponse> ExecuteInternalAsync(ApiRequest request) => ExecuteInternalAsync(null, request);

    public async ValueTask<ApiResponse> ExecuteInternalAsync(HttpContext httpContext, ApiRequest request)
    {
        var endpoint = request.Id == 0 ? FindEndpoint(request) : GetEndpoint(request.Id);
        if (endpoint == null)
            return new ApiResponse { StatusCode = 404 };

        if (_csharpFunctions.TryGetValue(endpoint.Id, out var function))
            return (ApiResponse)_services.GetRequiredService<CSharpExecutionService>().InvokeFunction(function, request);

        var proxy = await GetProxyAsync(endpoint);
        return await proxy.ExecuteAsync(request, httpContext?.RequestAborted ?? CancellationToken.None);
    }

    /// <summary>
    /// A request with no endpoint id (Invoke-PSUEndpoint) is matched by its URL path and method
    /// (":name" segments as the routes match them), the route values going in as parameters.
    /// </summary>
    private Endpoint FindEndpoint(ApiRequest request)
    {
        var path = "/" + (request.Url ?? string.Empty).Split('?')[0].TrimStart('/');
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var variables = new Dictionary<string, string>();
        var endpoint = _endpoints.Values.FirstOrDefault(m => !m.UsesRegexPattern && !m.Disabled && AcceptsMethod(m, request.Method) && m.GetParts().Length == segments.Length
                && m.GetParts().Select((part, i) => part.IsVariable || part.Value.Equals(segments[i], StringComparison.OrdinalIgnoreCase)).All(match => match));
        if (endpoint != null)
        {
            foreach (var (part, i) in endpoint.GetParts().Select((part, i) => (part, i)).Where(m => m.part.IsVariable))
                variables[part.Value] = segments[i];
        }

        endpoint ??= GetRegexEndpointByUrl(path, request.Method, variables);
        request.Id = endpoint?.Id ?? 0;
        request.Parameters.AddRange(variables.Select(m => new KeyValue { Key = m.Key, Value = m.Value }));
        return endpoint;
    }

    public async Task RestartAsync()
    {
        await StopAsync();
        foreach (var endpoint in _endpoints.Values.ToList())
            await AddEndpointAsync(endpoint);
    }

    public async Task RestartAsync(ExecutionEnvironment environment)
    {
        if (_proxies.TryRemove(environment.Name, out var proxy))
            await proxy.StopAsync();

        foreach (var endpoint in _endpoints.Values.Where(m => GetEnvironmentName(m).Equals(environment.Name, StringComparison.OrdinalIgnoreCase)).ToList())
            await AddEndpointAsync(endpoint);
    }

    public async Task StopAsync()
    {
        foreach (var name in _proxies.Keys.ToList())
        {
            if (_proxies.TryRemove(name, out var proxy))
                await proxy.StopAsync();
        }
    }

    public async Task ResetRunspacePools()
    {
        foreach (var proxy in _proxies.Values)
            await proxy.ResetRunspacePool();
    }

    public async Task<bool> IsRunspacePoolExhaustedAsync(CancellationToken cancellationToken)
    {
        foreach (var proxy in _proxies.Values)
        {
            if ((await proxy.IsRunspacePoolExhaustedAsync(cancellationToken)).Value)
                return true;
        }

        return false;
    }

    public async Task UpdateSessionState()
    {
        var environmentService = _services.GetRequiredService<IEnvironmentService>();
        using var scope = _services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        foreach (var (name, proxy) in _proxies)
        {
            var environment = database.GetTable<ExecutionEnvironment>().FirstOrDefault(m => m.Name == name) ?? new ExecutionEnvironment(ExecutionEnvironment.Integrated);
            await proxy.SetEnvironment(await environmentService.GetEnvironmentConfigAsync(string.Empty, environment));
        }
    }

    /// <summary>
    /// 0 when the caller may go on; else 401 (no sign-in where one is needed) or 403 (none of the
    /// roles). The sign-in is taken from the app token, the cookie or the PSU integrated scheme.
    /// </summary>
    internal static async Task<int> AuthorizeAsync(HttpContext httpContext, bool authentication, IEnumerable<string> roles)
    {
        var roleList = roles?.Where(m => !string.IsNullOrEmpty(m)).ToList() ?? new List<string>();
        if (!authentication && roleList.Count == 0)
            return 0;

        if (httpContext.User?.Identity?.IsAuthenticated != true)
        {
            foreach (var scheme in SignInSchemes)
            {
                try
                {
                    var result = await Microsoft.AspNetCore.Authentication.AuthenticationHttpContextExtensions.AuthenticateAsync(httpContext, scheme);
                    if (result.Succeeded)
                    {
                        httpContext.User = result.Principal;
                        break;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The scheme is not registered on this server.
                }
            }
        }

        if (httpContext.User?.Identity?.IsAuthenticated != true)
            return StatusCodes.Status401Unauthorized;

        return roleList.Count == 0 || roleList.Any(httpContext.User.IsInRole) ? 0 : StatusCodes.Status403Forbidden;
    }

    /// <summary>
    /// An endpoint whose file is a .cs file, while the CSharpLang experimental feature is on.
    /// </summary>
    private bool IsCSharp(Endpoint endpoint)
    {
        if (endpoint.Path?.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) != true)
            return false;

        using var scope = _services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IFeaturesService>().IsExperimentalFeatureEnabled(ExperimentalFeatures.CSharpLang);
    }

    private static bool AcceptsMethod(Endpoint endpoint, string method) =>
        endpoint.Method == null || endpoint.Method.Count == 0 || endpoint.Method.Any(m => m.Equals(method, StringComparison.OrdinalIgnoreCase));

    private static async Task<ApiRequest> CreateRequestAsync(HttpContext httpContext, Endpoint endpoint, Dictionary<string, string> matchedVariables)
    {
        var request = httpContext.Request;
        using var body = new MemoryStream();
        await request.Body.CopyToAsync(body);
        var data = body.ToArray();

        var apiRequest = new ApiRequest
        {
            Id = endpoint.Id,
            Url = request.Path.Value,
            Method = request.Method,
            Data = data,
            ContentType = request.ContentType,
            ErrorAction = endpoint.ErrorAction == ActionPreference.Stop ? 1 : 0,
            Headers = request.Headers.Select(m => new KeyValue { Key = m.Key, Value = m.Value.ToString() }).ToList(),
            Cookies = request.Cookies.Select(m => new KeyValue { Key = m.Key, Value = m.Value }).ToList()
        };

        // Route values first, then the query string; with a param block only declared names are
        // passed, as an undeclared one would fail binding.
        var declared = GetDeclaredParameters(endpoint.ScriptBlock);
        foreach (var (key, value) in matchedVariables.Select(m => (m.Key, m.Value)).Concat(request.Query.Select(m => (m.Key, m.Value.ToString()))))
        {
            if ((declared == null || declared.Contains(key)) && apiRequest.Parameters.All(m => !m.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                apiRequest.Parameters.Add(new KeyValue { Key = key, Value = value });
        }

        var user = httpContext.User;
        if (user?.Identity?.IsAuthenticated == true)
        {
            apiRequest.Parameters.Add(new KeyValue { Key = "Identity", Value = user.Identity.Name });
            apiRequest.Parameters.Add(new KeyValue { Key = "Username", Value = user.Identity.Name });
            apiRequest.ClaimsPrincipal = JsonSerializer.Serialize(user.Claims.Select(m => new { m.Type, m.Value }));
        }

        apiRequest.Variables.Add(new KeyValue { Key = "Body", Value = Encoding.UTF8.GetString(data) });
        apiRequest.Variables.Add(new KeyValue { Key = "ContentType", Value = request.ContentType });
        apiRequest.Variables.Add(new KeyValue { Key = "RemoteIpAddress", Value = httpContext.Connection.RemoteIpAddress?.ToString() });
        apiRequest.Variables.Add(new KeyValue { Key = "LocalIpAddress", Value = httpContext.Connection.LocalIpAddress?.ToString() });
        apiRequest.Variables.Add(new KeyValue { Key = "RemotePort", Value = httpContext.Connection.RemotePort.ToString() });
        apiRequest.Variables.Add(new KeyValue { Key = "LocalPort", Value = httpContext.Connection.LocalPort.ToString() });
        return apiRequest;
    }

    private static HashSet<string> GetDeclaredParameters(string script)
    {
        var ast = System.Management.Automation.Language.Parser.ParseInput(script ?? string.Empty, out _, out _);
        return ast.ParamBlock?.Parameters.Select(m => m.Name.VariablePath.UserPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static async Task WriteResponseAsync(HttpContext httpContext, ApiResponse response)
    {
        var httpResponse = httpContext.Response;
        httpResponse.StatusCode = response.StatusCode == 0 ? StatusCodes.Status200OK : response.StatusCode;
        foreach (var header in response.Headers ?? new List<KeyValue>())
            httpResponse.Headers[header.Key] = header.Value;
        foreach (var cookie in response.Cookies ?? new List<KeyValue>())
            httpResponse.Cookies.Append(cookie.Key, cookie.Value);

        if (response.File?.FileName != null && File.Exists(response.File.FileName))
        {
            httpResponse.ContentType = response.File.ContentType ?? response.ContentType ?? "application/octet-stream";
            await httpResponse.SendFileAsync(response.File.FileName);
            return;
        }

        if (response.ContentType != null)
            httpResponse.ContentType = response.ContentType;

        if (response.Data != null)
            await httpResponse.Body.WriteAsync(response.Data);
        else if (response.Body != null)
            await httpResponse.WriteAsync(response.Body);
    }

    private string GetEnvironmentName(Endpoint endpoint)
    {
        if (!string.IsNullOrEmpty(endpoint.Environment))
            return endpoint.Environment;

        using var scope = _services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Settings>().FirstOrDefault();
        return settings?.ApiEnvironment ?? settings?.DefaultEnvironment ?? ExecutionEnvironment.Integrated;
    }

    /// <summary>
    /// The running proxy of the endpoint's environment, started on first use.
    /// </summary>
    private async Task<IApiProxy> GetProxyAsync(Endpoint endpoint)
    {
        var name = GetEnvironmentName(endpoint);
        if (_proxies.TryGetValue(name, out var proxy))
            return proxy;

        await _proxyLock.WaitAsync();
        try
        {
            if (_proxies.TryGetValue(name, out proxy))
                return proxy;

            var scope = _services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var environment = database.GetTable<ExecutionEnvironment>().FirstOrDefault(m => m.Name == name) ?? new ExecutionEnvironment(ExecutionEnvironment.Integrated);
            var credential = endpoint.Credential == null ? null : database.GetTable<Variable>().FirstOrDefault(m => m.Name == endpoint.Credential);
            var logger = _services.GetRequiredService<ILoggerFactory>().CreateLogger("Api." + environment.Name);

            if (ExecutionEnvironment.Integrated.Equals(environment.Name, StringComparison.OrdinalIgnoreCase))
            {
                proxy = new ApiIntegrated(logger, scope.ServiceProvider.GetRequiredService<IEnvironmentService>(), _services.GetRequiredService<IClient>());
            }
            else
            {
                proxy = new ApiGrpc(_services.GetRequiredService<IJobProcessManager>(), database, logger,
                    scope.ServiceProvider.GetRequiredService<IEnvironmentService>(), this,
                    _services.GetRequiredService<ILoggerFactory>(), _services.GetRequiredService<IProcessManagerFactory>());
            }

            _logger.LogInformation("Starting the API environment {Environment} ({Type}).", environment.Name, proxy.GetType().Name);
            await proxy.StartAsync(environment, credential);
            _proxies[name] = proxy;
            return proxy;
        }
        finally
        {
            _proxyLock.Release();
        }
    }
}
