/*
 * Carries out create, read, update and delete for any IModel type by sending a ResourceRequest
 * through the IClient it is given. Each call names the resource by the short type name of T. When
 * there is a resource, it goes into Body as JSON, and the reply's Value is parsed back from JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public class GrpcResourceClient : IResourceClient
    {
        private readonly IClient _client;

        public GrpcResourceClient(IClient client)
        {
            _client = client;
        }

        public async ValueTask<T> CreateAsync<T>(T resource) where T : IModel
        {
            // typeof(T).Name drops the namespace, so a FileAssociation goes out as
            // "FileAssociation". The caller's static type picks the name, not the runtime type of
            // the object.
            var result = await _client.ResourceRequest(new ResourceRequest { ResourceType = typeof(T).Name, RequestType = RequestType.Create, Body = JsonConvert.SerializeObject(resource) });

            return JsonConvert.DeserializeObject<T>(result.Value);
        }

        public async ValueTask DeleteAsync<T>(long id) where T : IModel
        {
            // The call is awaited only for completion, and the reply's contents are not read.
            var result = await _client.ResourceRequest(new ResourceRequest { Id = id, ResourceType = typeof(T).Name, RequestType = RequestType.Delete });
        }

        public async ValueTask<T> GetAsync<T>(long id) where T : IModel
        {
            var result = await _client.ResourceRequest(new ResourceRequest { Id = id, ResourceType = typeof(T).Name, RequestType = RequestType.Get });

            return JsonConvert.DeserializeObject<T>(result.Value);
        }

        public async ValueTask<IEnumerable<T>> GetAsync<T>() where T : IModel
        {
            // This is the same Get request as the single-item overload but with Id left at 0, and
            // the reply is read as a collection.
            var result = await _client.ResourceRequest(new ResourceRequest { ResourceType = typeof(T).Name, RequestType = RequestType.Get });

            return JsonConvert.DeserializeObject<IEnumerable<T>>(result.Value);
        }

        public async ValueTask<T> UpdateAsync<T>(T resource) where T : IModel
        {
            var result = await _client.ResourceRequest(new ResourceRequest { ResourceType = typeof(T).Name, RequestType = RequestType.Update, Body = JsonConvert.SerializeObject(resource) });

            return JsonConvert.DeserializeObject<T>(result.Value);
        }
    }
}
