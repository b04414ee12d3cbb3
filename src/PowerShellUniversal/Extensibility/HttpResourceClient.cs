/*
 * Implements IResourceClient over HTTP with Flurl. Each call builds a URL from the computer name
 * plus api/v1 and the model's type name, adds an id segment when one is given, and chooses
 * authentication through MaybeWithOAuthBearerToken. The three constructor values are stored once
 * and reused on every call. Responses are read as JSON into the model type, or into an array of it
 * for the list read.
 */
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using Microsoft.Extensions.Configuration;

namespace PowerShellUniversal.Extensibility
{
    class HttpResourceClient : IResourceClient
    {
        private readonly string _appToken;
        private readonly string _computerName;
        private readonly bool _useDefaultCredentials;

        public HttpResourceClient(string appToken, string computerName, bool useDefaultCredentials)
        {
            _appToken = appToken;
            _computerName = computerName;
            _useDefaultCredentials = useDefaultCredentials;
        }

        /// <summary>
        /// For Page the request goes to &lt;computerName&gt;/api/v1/Page. The type name is used as
        /// written, so renaming a model class changes its endpoint.
        /// </summary>
        public async ValueTask<T> CreateAsync<T>(T resource) where T : IModel
            => await _computerName.AppendPathSegments("api", "v1", typeof(T).Name)
                    .MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials)
                    .PostJsonAsync(resource)
                    .ReceiveJson<T>();

        /// <summary>
        /// Example: DeleteAsync&lt;Page&gt;(5) sends DELETE to &lt;computerName&gt;/api/v1/Page/5
        /// and reads no body back.
        /// </summary>
        public async ValueTask DeleteAsync<T>(long id) where T : IModel
            => await _computerName.AppendPathSegments("api", "v1", typeof(T).Name, id.ToString())
                .MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials)
                .DeleteAsync();

        public async ValueTask<T> GetAsync<T>(long id) where T : IModel
            => await _computerName.AppendPathSegments("api", "v1", typeof(T).Name, id.ToString())
                .MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials)
                .GetAsync()
                .ReceiveJson<T>();

        public async ValueTask<System.Collections.Generic.IEnumerable<T>> GetAsync<T>() where T : IModel
            => await _computerName.AppendPathSegments("api", "v1", typeof(T).Name)
                .MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials)
                .GetAsync()
                .ReceiveJson<T[]>();

        /// <summary>
        /// Sends the same POST to the same collection URL as CreateAsync, with no id segment, and
        /// reads back the returned model.
        /// </summary>
        public async ValueTask<T> UpdateAsync<T>(T resource) where T : IModel
            => await _computerName.AppendPathSegments("api", "v1", typeof(T).Name)
                .MaybeWithOAuthBearerToken(_appToken, _useDefaultCredentials)
                .PostJsonAsync(resource)
                .ReceiveJson<T>();
    }

    static class FlurlRequestExtensions
    {
        /// <summary>
        /// Built on first use. Lazy's default mode lets only one thread create it, and every later
        /// call reuses that client.
        /// </summary>
        private static readonly System.Lazy<FlurlClient> _defaultCredentialsClient = new System.Lazy<FlurlClient>(
            () => new FlurlClient(new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseDefaultCredentials = true })));
        /// <summary>
        /// Checked in order: default credentials win and the token is ignored, then a missing
        /// token, then a bearer token.
        /// </summary>
        public static IFlurlRequest MaybeWithOAuthBearerToken(this Url flurlUrl, string appToken, bool useDefaultCredentials)
        {
            if (useDefaultCredentials)
            {
                // One shared HttpClient is reused for every call when default credentials are used.
                return flurlUrl.WithClient(_defaultCredentialsClient.Value);
            }
            else if(string.IsNullOrEmpty(appToken))
            {
                // With neither default credentials nor a token, the request carries a header named
                // "UA" with value "UA" and no Authorization header.
                return flurlUrl.WithHeader("UA", "UA");
            }

            return flurlUrl.WithOAuthBearerToken(appToken);

        }
    }
}
