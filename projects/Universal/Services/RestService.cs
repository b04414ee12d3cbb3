using System.IO;
using System.Linq;
using Flurl;
using Flurl.Http;
using Nito.AsyncEx;
using UniversalAutomation;

namespace PowerShellUniversal
{
    /// <summary>
    /// The REST transport of the RemoteCommand cmdlets: each call goes to
    /// {computerName}/api/v1/{controller}/{route...} with the app token or Windows sign-in.
    /// Routes are named after the model types, as IntegratedTransport names them.
    /// </summary>
    public class RestService : ICmdletTransport
    {
        private readonly string _computerName;
        private readonly string _appToken;
        private readonly bool _useDefaultCredentials;

        public RestService(string computerName, string appToken, bool useDefaultCredentials)
        {
            _computerName = computerName;
            _appToken = appToken;
            _useDefaultCredentials = useDefaultCredentials;
        }

        private IFlurlRequest Request(params object[] segments) => _computerName.AppendPathSegments("api", "v1").AppendPathSegments(segments).MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials);

        public T GetSingle<T>() => AsyncContext.Run(() => Request(typeof(T).Name).GetJsonAsync<T>());

        public T Get<T>(long id, string controller, params string[] additionalRouteParams) =>
            AsyncContext.Run(() => Request(new object[] { controller, id }.Concat(additionalRouteParams).ToArray()).GetJsonAsync<T>());

        public void Post<TParent, TChild>(TParent parent, TChild child) where TParent : IModel =>
            AsyncContext.Run(() => Request(typeof(TParent).Name, parent.Id, typeof(TChild).Name).PostJsonAsync(child));

        public void Post(string controller, string[] routeParameters) =>
            AsyncContext.Run(() => Request(new object[] { controller }.Concat(routeParameters).ToArray()).PostJsonAsync(new object[0]));

        public void PostFile(string controller, string path, string[] routeParameters) =>
            AsyncContext.Run(() => Request(new object[] { controller }.Concat(routeParameters).ToArray()).PostMultipartAsync(content => content.AddFile("file", path)));

        public void Delete<TParent, TChild>(TParent parent, TChild child) where TParent : IModel where TChild : IModel =>
            AsyncContext.Run(() => Request(typeof(TParent).Name, parent.Id, typeof(TChild).Name, child.Id).DeleteAsync());

        public void StopServer() => AsyncContext.Run(() => Request("server", "stop").PostAsync(null));
    }
}
