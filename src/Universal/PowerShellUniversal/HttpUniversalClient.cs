/*
 * Calls a REST API under the stored base URL through Flurl, adding the app token or default
 * credentials per request; the synchronous methods block on async requests via AsyncContext.Run.
 */
using System;
using System.Threading.Tasks;
using UniversalAutomation;
using Flurl.Http;
using Flurl;
using Nito.AsyncEx;

namespace PowerShellUniversal
{
  public partial class HttpUniversalClient : IUniversalClient, IConfigurationService
  {
    private readonly string _url;
    private readonly string _appToken;
    private readonly bool _useDefaultCredentials;

    public HttpUniversalClient(string url, string appToken, bool useDefaultCredentials)
    {
      _url = url;
      _appToken = appToken;
      _useDefaultCredentials = useDefaultCredentials;
    }

    public void SyncComponent(string id)
    {
      AsyncContext.Run(() => SyncComponentAsync(id));
    }

    public async Task SyncComponentAsync(string id)
    {
      // PUTs an empty string body to {url}/api/v1/component/{id}/sync and never reads the
      // response.
      await _url.AppendPathSegments("api", "v1", "component", id, "sync").MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PutStringAsync(string.Empty);
    }

    public RequestResult<long> InvokeScript(JobContext jobContext)
    {
      // Posts the whole job context as JSON to api/v1/script/{ScriptId} and reads the reply as an
      // int, widened to long; an HTTP error status throws from Flurl instead of returning a
      // non-success result.
      var result = AsyncContext.Run(() => _url.AppendPathSegments("api", "v1", "script", jobContext.ScriptId.ToString()).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials).PostJsonAsync(jobContext).ReceiveJson<int>());

      return new RequestResult<long>() { Data = result, Type = RequestResultType.Success };
    }

    public void SetModules(string environment, Module[] modules)
    {
    }
  }
}
