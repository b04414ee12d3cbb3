/*
 * Service contract for the public client surface. It covers connection checks, and lookups of
 * scripts, workflows, variables, settings and server information. It also creates logging targets,
 * schedules and translations, manages licenses, stops jobs, syncs configuration, handles cache
 * items, and relays endpoint, websocket and notification calls. Every lookup by name returns a
 * Response wrapper rather than the bare model.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal;

[ServiceContract]
public interface IPublicClient
{
    /// <summary>
    /// The connection result comes back wrapped in a BoolRequest rather than a bare bool.
    /// </summary>
    ValueTask<BoolRequest> Connect();
    ValueTask<IEnumerable<EventHubConnection>> GetEventHubConnection();
    ValueTask<Response<Script>> GetScriptByName(StringRequest name);
    ValueTask<Response<Models.Workflows.Workflow>> GetWorkflowByName(StringRequest name);
    ValueTask<IEnumerable<ScriptParameter>> GetScriptParameters(Script script);
    /// <summary>
    /// This is a separate call from GetScriptParameters, and both take the whole Script rather than
    /// a name or ID.
    /// </summary>
    ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script);
    ValueTask<Response<Settings>> GetSettings();
    ValueTask<IEnumerable<TerminalInstance>> GetTerminalInstance(Terminal terminal);
    ValueTask<IEnumerable<TerminalInstance>> GetTerminalInstances();
    ValueTask<Response<Variable>> GetVariableByName(StringRequest name);
    ValueTask<Response<ServerInformation>> GetServerInformation();
    ValueTask<Response<License>> SetLicense(License license);
    ValueTask<IEnumerable<License>> GetLicenses();
    ValueTask<Response<LoggingTarget>> NewLoggingTarget(LoggingTarget loggingTarget);
    ValueTask<Response<Schedule>> NewSchedule(Schedule schedule);
    ValueTask<Response<Translation>> NewTranslation(Translation translation);
    ValueTask RemoveLicense(License license);
    ValueTask StopJob(JobIdRequest jobId);
    ValueTask SyncConfiguration(SyncRequest request);
    ValueTask SyncComponent(SyncComponentRequest request);
    /// <summary>
    /// The lookup argument is a CacheItem, the same type it returns.
    /// </summary>
    ValueTask<CacheItem> GetCacheItem(CacheItem id);
    /// <summary>
    /// Cache items are read page by page through a request object that yields a CacheItemPage.
    /// </summary>
    ValueTask<CacheItemPage> GetCacheItems(CacheItemPageRequest request);
    ValueTask SetCacheItem(CacheItem cacheItem);
    ValueTask RemoveCacheItem(CacheItem id);
    ValueTask ClearCachedClaims();
    ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request);
    ValueTask<WebsocketEventResponse> SendWebSocketEvent(WebsocketEvent websocketEvent);
    ValueTask SendNotificationAsync(Notification notification);
}
