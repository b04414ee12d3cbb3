/*
 * Fetches all resources of type T by sending a Get request named typeof(T).Name, without an Id,
 * and parsing the JSON of the reply.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public static class IClientExtensions
    {
        public static IEnumerable<T> Get<T>(this IClient client)
        {
            return JsonConvert.DeserializeObject<IEnumerable<T>>(client.ResourceRequest(new ResourceRequest { RequestType = RequestType.Get, ResourceType = typeof(T).Name }).ToResult());
        }
    }
}
