/*
 * Builds and runs test HTTP requests described by an EndpointTestRequest. GetUrl appends query
 * parameters to the request URL, and GetCommand reuses it to render an equivalent
 * Invoke-RestMethod command line. InvokeTest builds its URL itself and can open a security context
 * scope from the integrated auth cache, sending its id as a PSU Authorization header. It then
 * sends the request with a fresh HttpClient and returns status, body and response headers,
 * pretty-printing JSON bodies.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
namespace PowerShellUniversal
{
    public class OAResponse
    {
        public string Description { get; set; }
        public string Example { get; set; }

        public Dictionary<string, string> Content { get; set; }
    }
    public class OARequest
    {
        public string Description { get; set; }
        public string Example { get; set; }

        public Dictionary<string, string> Content { get; set; }
        public bool Required { get; set; }
    }
    /// <summary>
    /// Registered as transient, so each resolution gets a new instance.
    /// </summary>
    [PowerShellUniversal.Service(typeof(IEndpointTestService), ServiceLifetime.Transient, false)]
    public class EndpointTestService : IEndpointTestService
    {
        private IIntegratedAuthCache _authCache;
        private ILogger<EndpointTestService> Log;
        public EndpointTestService(IIntegratedAuthCache authCache, ILogger<EndpointTestService> logger)
        {
            _authCache = authCache;
            Log = logger;  
        }

        public string GetUrl(EndpointTestRequest request)
        {
            var qs = request.QueryStringParameters;
            var url = request.Url;
            if (qs != null && qs.Count > 0)
            {
                var qsString = string.Join("&", qs.Select(m => m.Key + "=" + m.Value));
                url = url + "?" + qsString;
            }
            return url;
        }  

        /// <summary>
        /// Doubles single quotes so the value can sit inside a PowerShell single-quoted string,
        /// where '' is a literal quote; e.g. O'Brien becomes 'O''Brien'. Null stays null and
        /// interpolates as empty.
        /// </summary>
        private static string? Escape(string? value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Each optional part is added only when its property is non-null, and every value goes
        /// through Escape inside single quotes. Headers become a hashtable literal with
        /// semicolon-terminated entries, e.g. -Headers @{'Accept' = 'application/json';}.
        /// </summary>
        public string GetCommand(EndpointTestRequest request)
        {
            var command = new StringBuilder();
            command.Append("Invoke-RestMethod");
            var url = GetUrl(request);
            command.Append($" -Uri '{Escape(url)}'");
            
            if (request.Headers != null)
            {
                command.Append(" -Headers @{");
                foreach (var header in request.Headers)
                {
                    command.Append($"'{Escape(header.Key)}' = '{Escape(header.Value)}';");
                }
                command.Append("}");
            }
            if (request.Body != null)
            {
                command.Append($" -Body '{Escape(request.Body)}'");
            }
            if (request.Method != null)
            {
                command.Append($" -Method '{Escape(request.Method)}'");
            }
            if (request.ContentType != null)
            {
                command.Append($" -ContentType '{Escape(request.ContentType)}'");
            }
            return command.ToString();
        }

        public async Task<EndpointTestResponse> InvokeTest(EndpointTestRequest request)
        {
            var url = request.Url;
            var method = request.Method;
            var queryStringParameters = request.QueryStringParameters;
            var headers = request.Headers;
            var body = request.Body;
            var contentType = request.ContentType;
            var response = new EndpointTestResponse();

            // Stays null when Authenticate is false, in which case no Authorization header is
            // added and nothing is disposed.
            SecurityContextScope? scope = null;
            if (request.Authenticate)
            {
                var identity = new Identity(request.User);
                scope = _authCache.CreateContextScope(identity, request.Roles, Array.Empty<string>());
            }
            
            using var client = new HttpClient();

            if (queryStringParameters != null)
            {
                var qsString = string.Join("&", queryStringParameters.Select(m => m.Key + "=" + m.Value));
                url = url + "?" + qsString;
            }

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Added without format validation; a false return, for a header the request
                    // header collection rejects, is ignored.
                    client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            if (scope != null)
            {
                // Carries the id of the context created above, which remains open until the scope
                // is disposed after the request.
                client.DefaultRequestHeaders.Add("Authorization", "PSU " + scope.Context.Id);
            }
            
            HttpResponseMessage result;
            try
            {
            

            // Only GET, POST, PUT and DELETE match, case-sensitively; any other value, including
            // null or "post", is sent as GET. POST and PUT send the body as UTF-8 string content,
            // or an empty string when Body is null.
            switch (method)
            {
                case "GET":
                    result = await client.GetAsync(url);
                    break;
                case "POST":
                    result = await client.PostAsync(url, new StringContent(body ?? string.Empty, Encoding.UTF8, contentType));
                    break;
                case "PUT":
                    result = await client.PutAsync(url, new StringContent(body ?? string.Empty, Encoding.UTF8, contentType));
                    break;
                case "DELETE":
                    result = await client.DeleteAsync(url);
                    break;
                default:
                    result = await client.GetAsync(url);
                    break;
            }

            }
            finally
            {
                // Disposed once the request completes or throws, so the context does not outlive
                // the call; the response is read afterwards without it.
                scope?.Dispose();
            }
            response.StatusCode = (int)result.StatusCode;
            response.Body = await result.Content.ReadAsStringAsync();

            // Pretty-printing applies only when the media type is application/json, compared
            // case-insensitively; a parse failure is logged at information level and leaves the
            // raw body in place.
            if (string.Equals(result.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    response.Body = JToken.Parse(response.Body).ToString(Formatting.Indented);
                }
                catch(Exception ex)
                {
                    Log.LogInformation(ex, "Failed to parse JSON.");
                }
            }

            // Only response headers are copied; content headers such as Content-Type live on
            // result.Content.Headers and are not included. Multiple values for one name are joined
            // with commas.
            response.Headers = result.Headers.ToDictionary(m => m.Key, m => string.Join(",", m.Value));
            result.Dispose();
            
            return response;
        }
    }
}
