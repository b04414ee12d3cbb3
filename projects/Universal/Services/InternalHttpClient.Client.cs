using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using UniversalAutomation;

namespace PowerShellUniversal
{
    /// <summary>
    /// The IClient members that InternalHttpClient.cs does not hold. Debugging runs only inside the
    /// server's own hosts, so it is not offered over HTTP.
    /// </summary>
    public partial class InternalHttpClient
    {
        /// <summary>
        /// The port of the server this client talks to.
        /// </summary>
        public int InstancePort => new Uri(_url).Port;

        public ValueTask<PSUBreakpoint> GetBreakpointAsync(LongRequest id)
        {
            throw new NotImplementedException();
        }

        public ValueTask<BoolRequest> IsDebuggerAttachedAsync()
        {
            throw new NotImplementedException();
        }

        public ValueTask<IEnumerable<ScriptParameter>> GetScriptParametersForInvocation(Script script) => GetScriptParameters(script);

        public async ValueTask<IEnumerable<DashboardPage>> GetDashboardPages(LongRequest dashboardId) => await _url.AppendPathSegments("api", "v1", "dashboard", dashboardId.Value, "page").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).GetAsync().ReceiveJson<IEnumerable<DashboardPage>>();

        /// <summary>
        /// Calls the API endpoint itself at {server}{request.Url}; any status code comes back in the
        /// response rather than as an exception.
        /// </summary>
        public async ValueTask<ApiResponse> InvokeEndpointAsync(ApiRequest request)
        {
            var flurlRequest = new Url(_url.TrimEnd('/') + "/" + request.Url.TrimStart('/')).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).AllowAnyHttpStatus();
            foreach (var header in request.Headers ?? new List<KeyValue>())
            {
                flurlRequest = flurlRequest.WithHeader(header.Key, header.Value);
            }

            foreach (var cookie in request.Cookies ?? new List<KeyValue>())
            {
                flurlRequest = flurlRequest.WithCookie(cookie.Key, cookie.Value);
            }

            HttpContent content = null;
            if (request.Data?.Length > 0)
            {
                content = new ByteArrayContent(request.Data);
                content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            }

            var response = await flurlRequest.SendAsync(new HttpMethod(request.Method ?? "GET"), content);
            var data = await response.GetBytesAsync();
            return new ApiResponse
            {
                StatusCode = response.StatusCode,
                Data = data,
                Body = System.Text.Encoding.UTF8.GetString(data),
                ContentType = response.ResponseMessage.Content.Headers.ContentType?.ToString(),
                Headers = response.Headers.Select(header => new KeyValue { Key = header.Name, Value = header.Value }).ToList()
            };
        }

        async ValueTask<WebsocketEventResponse> IClient.SendWebSocketEvent(WebsocketEvent websocketEvent) => new WebsocketEventResponse { Data = (await SendWebSocketEvent(websocketEvent)).Value, Complete = true };

        public Task SendWebSocketEventVoid(WebsocketEvent websocketEvent) => SendWebSocketEvent(websocketEvent).AsTask();
    }
}
