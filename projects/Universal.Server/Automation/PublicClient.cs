using System.Reflection;
using Grpc.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Automation;

/// <summary>
/// The server side of the public client the cmdlets call (Stop-PSUJob, Get-PSUSetting,
/// Get/Set-PSUCache, Send-PSUNotification, New-PSUSchedule, Sync-PSUConfiguration, the script
/// and variable look-ups of Invoke-PSUScript...), over the server's other services. The cache is
/// the server's memory cache, as the job callback's.
/// </summary>
[Service(typeof(IPublicClient), ServiceLifetime.Transient, true)]
public class PublicClient : IPublicClient
{
    private readonly IDatabase _database;
    private readonly IServiceProvider _serviceProvider;

    public PublicClient(IDatabase database, IServiceProvider serviceProvider)
    {
        _database = database;
        _serviceProvider = serviceProvider;
    }

    private T Get<T>() => _serviceProvider.GetRequiredService<T>();

    [PermissionNone]
    public ValueTask<BoolRequest> Connect() => ValueTask.FromResult(new BoolRequest(true));

    [Permission("apis.eventhubs", "read")]
    public ValueTask<IEnumerable<EventHubConnection>> GetEventHubConnection() =>
        ValueTask.FromResult<IEnumerable<EventHubConnection>>(_database.GetTable<EventHubConnection>().ToArray());

    [Permission("automation.scripts", "read")]
    public ValueTask<Response<Script>> GetScriptByName(StringRequest name) =>
        ValueTask.FromResult(new Response<Script>(_database.Scripts.GetScript(name.Value)));

    [Permission("automation.workflows", "read")]
    public async ValueTask<Response<Workflow>> GetWorkflowByName(StringRequest name) =>
        new Response<Workflow>(await _database.GetTable<Workflow>().FirstOrDefaultAsync(m => m.Name == name.Value));

    /// <summary>
    /// A script the caller sends by its id alone is read first.
    /// </summary>
    [Permission("automation.scripts", "read")]
    public ValueTask<IEnumerable<ScriptParameter>> GetScriptParameters(Script script) =>
        ValueTask.FromResult<IEnumerable<ScriptParameter>>(Get<ScriptParameterParser>().GetParameters(script.FullPath == null && script.Module == null ? _database.Scripts.FirstOrDefault(m => m.Id == script.Id) ?? script : script).Parameters);

    [Permission("automation.scripts", "read")]
    public ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script) =>
        ValueTask.FromResult<IEnumerable<ScriptParameter>>(Get<ScriptParameterParser>().GetParameters(script, null, true).Parameters);

    [Permission("settings", "read")]
    public async ValueTask<Response<Settings>> GetSettings() => new Response<Settings>(await _database.GetTable<Settings>().FirstOrDefaultAsync());

    [Permission("automation.terminals", "read")]
    public ValueTask<IEnumerable<TerminalInstance>> GetTerminalInstance(Terminal terminal)
    {
        // Get-PSUTerminalInstance -Id sends only the terminal's Id; instances hold its name.
        var name = _database.GetTable<Terminal>().FirstOrDefault(m => m.Id == terminal.Id)?.Name;
        return ValueTask.FromResult<IEnumerable<TerminalInstance>>(_database.GetTable<TerminalInstance>().Where(m => name != null && m.Terminal == name).ToArray());
    }

    [Permission("automation.terminals", "read")]
    public ValueTask<IEnumerable<TerminalInstance>> GetTerminalInstances() =>
        ValueTask.FromResult<IEnumerable<TerminalInstance>>(_database.GetTable<TerminalInstance>().ToArray());

    [Permission("platform.variables", "read")]
    public async ValueTask<Response<Variable>> GetVariableByName(StringRequest name) =>
        new Response<Variable>(await _database.GetTable<Variable>().FirstOrDefaultAsync(m => m.Name == name.Value));

    [PermissionNone]
    public ValueTask<Response<ServerInformation>> GetServerInformation()
    {
        var assembly = typeof(PublicClient).Assembly;
        return ValueTask.FromResult(new Response<ServerInformation>(new ServerInformation
        {
            Version = assembly.GetName().Version?.ToString(),
            BuildVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        }));
    }

    [Permission("settings.licenses", "create")]
    public async ValueTask<Response<License>> SetLicense(License license) => new Response<License>(await Get<ILicenseService>().Add(license));

    [Permission("settings.licenses", "read")]
    public async ValueTask<IEnumerable<License>> GetLicenses() => await Get<ILicenseService>().Get();

    [Permission("settings.licenses", "delete")]
    public async ValueTask RemoveLicense(License license) => await Get<ILicenseService>().RemoveAsync(license.Id);

    [Permission("platform.logging.targets", "create")]
    public async ValueTask<Response<LoggingTarget>> NewLoggingTarget(LoggingTarget loggingTarget) =>
        new Response<LoggingTarget>(await Get<IModelService<LoggingTarget>>().CreateAsync(loggingTarget));

    [Permission("automation.schedules", "create")]
    public async ValueTask<Response<Schedule>> NewSchedule(Schedule schedule)
    {
        // The schedule keeps the name of the identity that created it (Get-PSUSchedule -Identity).
        schedule.Identity = (await Get<IIdentityService>().GetIdentityAsync())?.Name;
        return new Response<Schedule>(await Get<IModelService<Schedule>>().CreateAsync(schedule));
    }

    [Permission("platform.translations", "create")]
    public async ValueTask<Response<Translation>> NewTranslation(Translation translation) =>
        new Response<Translation>(await Get<IModelService<Translation>>().CreateAsync(translation));

    /// <summary>
    /// Marks the job Canceling; its dispatcher stops it on the node it runs on.
    /// </summary>
    [Permission("automation.jobs", "update")]
    public async ValueTask StopJob(JobIdRequest jobId)
    {
        var id = jobId.Id != 0 ? jobId.Id : _database.GetTable<Job>().FirstOrDefault(m => m.RunId == jobId.RunId)?.Id ?? 0;
        await Get<IJobService>().CancelJobAsync(id);
    }

    /// <summary>
    /// One configuration file when the request names it, else the whole repository.
    /// </summary>
    [Permission("settings.deployments", "execute")]
    public async ValueTask SyncConfiguration(SyncRequest request)
    {
        var configuration = Get<IUniversalConfigurationService>();
        if (string.IsNullOrEmpty(request.File))
            await configuration.SyncAsync();
        else
            await configuration.ReadAsync(request.File);
    }

    [Permission("apps", "execute")]
    public ValueTask SyncComponent(SyncComponentRequest request) => throw NotJoined(nameof(SyncComponent));

    [Permission("platform.cache", "read")]
    public ValueTask<CacheItem> GetCacheItem(CacheItem id)
    {
        var item = new CacheItem { Key = id.Key };
        if (id.Key != null && Get<IMemoryCache>().TryGetValue(id.Key, out string value))
            item.Value = value;
        return ValueTask.FromResult(item);
    }

    [Permission("platform.cache", "read")]
    public ValueTask<CacheItemPage> GetCacheItems(CacheItemPageRequest request)
    {
        var cache = Get<IMemoryCache>();
        var keys = cache.GetKeys<string>().Where(m => string.IsNullOrEmpty(request.CacheItem?.Key) || m.Contains(request.CacheItem.Key, StringComparison.OrdinalIgnoreCase)).OrderBy(m => m).ToArray();
        var page = keys.Skip(request.Skip).Take(request.Take > 0 ? request.Take : keys.Length)
            .Select(m => new CacheItem { Key = m, Value = request.IncludeValue && cache.TryGetValue(m, out string value) ? value : null });
        return ValueTask.FromResult(new CacheItemPage(page.ToArray(), request.Take, request.Skip, keys.Length));
    }

    [Permission("platform.cache", "create")]
    public ValueTask SetCacheItem(CacheItem cacheItem)
    {
        Get<ICacheService>().SetCacheData(cacheItem);
        return ValueTask.CompletedTask;
    }

    [Permission("platform.cache", "delete")]
    public ValueTask RemoveCacheItem(CacheItem id)
    {
        Get<IMemoryCache>().Remove(id.Key);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The claims the sign-in evaluated and cached (keys "Claims_&lt;user&gt;_&lt;type&gt;").
    /// </summary>
    [Permission("platform.cache", "delete")]
    public ValueTask ClearCachedClaims()
    {
        var cache = Get<IMemoryCache>();
        foreach (var key in cache.GetKeys<string>().Where(m => m.StartsWith("Claims_", StringComparison.Ordinal)).ToArray())
            cache.Remove(key);
        return ValueTask.CompletedTask;
    }

    [Permission("apis.endpoints", "execute")]
    public ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request) => Get<UniversalAutomation.IApiService>().ExecuteInternalAsync(request);

    // App event hubs come with their part; until then this answers Unimplemented.
    [Permission("apis.eventhubs", "execute")]
    public ValueTask<WebsocketEventResponse> SendWebSocketEvent(WebsocketEvent websocketEvent) => throw NotJoined(nameof(SendWebSocketEvent));

    [Permission("platform.notifications", "create")]
    public async ValueTask SendNotificationAsync(Notification notification) => await Get<INotificationService>().SendNotification(notification);

    private static RpcException NotJoined(string call) => new(new Status(StatusCode.Unimplemented, $"{call} has no server-side service in this build."));
}
