using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nito.AsyncEx;

namespace PowerShellUniversal
{
    /// <summary>
    /// The ICmdletTransport members of the in-process transport that IntegratedTransport.cs does not
    /// hold, sent through the same RemoteCommand requests.
    /// </summary>
    public partial class IntegratedTransport
    {
        public T GetSingle<T>() => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Send(typeof(T).Name, "GET", null));

        public void Post<TParent, TChild>(TParent parent, TChild child) where TParent : IModel =>
            Send($"{typeof(TParent).Name}/{parent.Id}/{typeof(TChild).Name}", "POST", Newtonsoft.Json.JsonConvert.SerializeObject(child));

        public void Post(string controller, string[] routeParameters) => Send(string.Join("/", routeParameters.Prepend(controller)), "POST", "[]");

        public void PostFile(string controller, string path, string[] routeParameters) =>
            Send(string.Join("/", routeParameters.Prepend(controller)), "POST", Convert.ToBase64String(File.ReadAllBytes(path)));

        public void Delete<TParent, TChild>(TParent parent, TChild child) where TParent : IModel where TChild : IModel =>
            Send($"{typeof(TParent).Name}/{parent.Id}/{typeof(TChild).Name}", "DELETE", null, new Dictionary<string, string> { { "Id", child.Id.ToString() } });

        public void StopServer() => Send("server/stop", "POST", null);

        private string Send(string url, string method, string body, Dictionary<string, string> parameters = null)
        {
            var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = url, Method = method, Body = body, Parameters = parameters ?? new Dictionary<string, string>() }));
            if (result.Type != RequestResultType.Success)
                throw new Exception("Failed to query." + result.Type.ToString());

            return result.Body;
        }
    }
}
