/*
 * Maps cmdlet Get, Post, Put and Delete calls onto RemoteCommandRequest objects sent through the
 * injected IUniversalClient. Each method blocks on RemoteCommand via AsyncContext.Run, throws
 * unless the result type is Success, and, except Delete, deserializes the body with
 * Newtonsoft.Json. The route is T's type name or a controller joined with extra segments by
 * slashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nito.AsyncEx;
using UniversalAutomation;

namespace PowerShellUniversal
{
  public partial class IntegratedTransport : ICmdletTransport
  {
    private readonly IUniversalClient _universalClient;

    public IntegratedTransport(IUniversalClient universalClient)
    {
      _universalClient = universalClient;
    }

    public void Delete<T>(T item) where T : IModel
    {
      // The route is the simple type name, so a model class named Job gives Url "Job"; the Id
      // travels in Parameters, not the path, and the response body is ignored.
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = typeof(T).Name, Parameters = new Dictionary<string, string>() { { "Id", item.Id.ToString() }}, Method = "DELETE" }));
      // The enum member name is appended straight after the period with no space between them.
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());
    }

    public T Get<T>(long id)
    {
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = typeof(T).Name, Parameters = new Dictionary<string, string>() { { "Id", id.ToString() } }, Method = "GET" }));
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());

      return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.Body);
    }

    public T Get<T>(string name)
    {
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = typeof(T).Name, Parameters = new Dictionary<string, string>() { { "Name", name } }, Method = "GET" }));
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());

      return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.Body);
    }

    public T Get<T>(long id, string controller, params string[] additionalRouteParams)
    {
      // Route example: controller "script" with extra params "5" and "log" gives Url
      // "script/5/log"; with no extra params Aggregate returns the controller alone.
      var route = new[] { controller };
      route = route.Concat(additionalRouteParams).ToArray();
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = route.Aggregate((x, y) => x + "/" + y), Parameters = new Dictionary<string, string>() { { "Id", id.ToString() } }, Method = "GET" }));
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());

      return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.Body);
    }

    public IEnumerable<T> Get<T>()
    {
      // No parameters are sent, so the body must be a JSON array, read as IEnumerable<T>.
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = typeof(T).Name, Method = "GET" }));
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());

      return Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<T>>(result.Body);
    }

    public T Post<T>(T item)
    {
      // The reply, not the input object, is returned, so values the server fills in appear only in
      // the returned copy.
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = typeof(T).Name, Method = "POST", Body = Newtonsoft.Json.JsonConvert.SerializeObject(item) }));
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());

      return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.Body);
    }

    public T Post<T>(string controller, T item)
    {
      // Same as the typed Post, but the caller names the route for when it differs from T's type
      // name.
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = controller, Method = "POST", Body = Newtonsoft.Json.JsonConvert.SerializeObject(item) }));
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());

      return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.Body);
    }

    public T Post<T>(string controller, object body, params string[] routeParameters)
    {
      var route = new[] { controller };
      route = route.Concat(routeParameters).ToArray();
      // Body and return type are independent: any object is serialized as the body while the reply
      // is read as T.
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = route.Aggregate((x, y) => x + "/" + y), Method = "POST", Body = Newtonsoft.Json.JsonConvert.SerializeObject(body) }));
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());

      return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.Body);
    }

    public T Put<T>(T item)
    {
      // Unlike Get and Delete, no Id parameter is sent; only the serialized item goes in Body.
      var result = AsyncContext.Run(() => _universalClient.RemoteCommand(new RemoteCommandRequest() { Url = typeof(T).Name, Method = "PUT", Body = Newtonsoft.Json.JsonConvert.SerializeObject(item) }));
      if (result.Type != RequestResultType.Success)
        throw new Exception("Failed to query." + result.Type.ToString());

      return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(result.Body);
    }
  }
}
