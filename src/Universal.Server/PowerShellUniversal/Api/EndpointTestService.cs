/*
 * Sends stored HTTP test requests to endpoints and also renders them as an equivalent
 * Invoke-RestMethod command line. InvokeTest first builds an optional impersonation scope through
 * CreateTestContext, then saves the request and trims that identity's history. It then sends the
 * request with a fresh HttpClient and returns the status, body and merged headers. GetCommand and
 * InvokeTest both call ResolveContentType, which removes content-type entries from the request's
 * own header dictionary, so the headers they emit never repeat the content type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Authentication;

namespace PowerShellUniversal.Api
{
    /// <summary>
    /// Registered as transient, so each resolution gets a new instance whose only state is the
    /// injected dependencies.
    /// </summary>
    [Service(typeof(IEndpointTestService), ServiceLifetime.Transient, false)]
    public class EndpointTestService : IEndpointTestService
    {
        private readonly IIntegratedAuthCache _authCache;
        private readonly ILogger<EndpointTestService> _logger;
        private readonly IDatabase _database;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IIntegratedRequestContextAccessor _requestContextAccessor;

        public EndpointTestService(IIntegratedAuthCache authCache, ILogger<EndpointTestService> logger, IDatabase database, IHttpContextAccessor httpContextAccessor, IIntegratedRequestContextAccessor requestContextAccessor)
        {
            _authCache = authCache;
            _logger = logger;
            _database = database;
            _httpContextAccessor = httpContextAccessor;
            _requestContextAccessor = requestContextAccessor;
        }

        /// <summary>
        /// Returns the URL unchanged for a null or empty dictionary; otherwise each key and value
        /// is percent-encoded, e.g. {"a b": "1&amp;2"} gives "url?a%20b=1%262".
        /// </summary>
        public string GetUrl(EndpointTestRequest request)
        {
            var queryStrings = request.QueryStringParameters;
            var url = request.Url;

            if (queryStrings == null || queryStrings.Count == 0)
            {
                return url;
            }

            // Add the query string params to the url
            string queryString = string.Join("&", queryStrings.Select(m => Uri.EscapeDataString(m.Key) + "=" + Uri.EscapeDataString(m.Value)));
            url = url + "?" + queryString;
            return url;
        }

        /// <summary>
        /// Content type is resolved before headers are written, so a "Content-Type" header entry is
        /// removed from the dictionary and emitted once as -ContentType instead.
        /// </summary>
        public string GetCommand(EndpointTestRequest request)
        {
            var sb = new StringBuilder();

            sb.Append("Invoke-RestMethod");
            string url = GetUrl(request);
            var headers = request.Headers;
            string contentType = ResolveContentType(request.ContentType, headers);

            sb.Append($" -Uri '{Escape(url)}'");


            // A non-null but empty dictionary still emits " -Headers @{}".
            if (headers != null)

            {
                sb.Append(" -Headers @{");

                foreach (var keyValuePair in headers)
                {
                    sb.Append($"'{Escape(keyValuePair.Key)}' = '{Escape(keyValuePair.Value)}';");
                }

                sb.Append("}");
            }

            if (request.Body != null)
            {
                sb.Append($" -Body '{Escape(request.Body)}'");
            }

            if (request.Method != null)
            {
                sb.Append($" -Method '{Escape(request.Method)}'");
            }

            if (!string.IsNullOrWhiteSpace(contentType))
            {
                sb.Append($" -ContentType '{Escape(contentType)}'");
            }

            return sb.ToString();

        }

        /// <summary>
        /// Convenience overload that cannot be cancelled.
        /// </summary>
        public Task<EndpointTestResponse> InvokeTest(EndpointTestRequest request)
        {
            return InvokeTest(request, CancellationToken.None);
        }

        public async Task<EndpointTestResponse> InvokeTest(EndpointTestRequest request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Built before the insert, so an unauthorized caller throws before anything is stored,
            // and a non-administrator's row is saved with User and Roles already rewritten to the
            // caller's own values.
            using var scope = CreateTestContext(request);

            await _database.GetTable<EndpointTestRequest>().InsertAsync(request);

            // Remove extra records
            var count = await _database.GetTable<EndpointTestRequest>().CountAsync(m => m.Identity ==  request.Identity);
            // Keeps the newest 100 rows per identity, e.g. with 103 rows all are loaded, ordered
            // by ascending Id, and the 3 lowest Ids are deleted.
            if (count > 100)
            {
                var queryResult = await _database.GetTable<EndpointTestRequest>().WhereAsync(m => m.Identity == request.Identity);
                var result = queryResult.ToList();
                var query = result.OrderBy(m => m.Id);
                await _database.GetTable<EndpointTestRequest>().DeleteRangeAsync(query.Take(count - 100));
            }

            string url = request.Url;
            string method = request.Method;
            Dictionary<string, string> queryStrings = request.QueryStringParameters;
            Dictionary<string, string> headers = request.Headers;
            string body = request.Body;
            // Content-Type is a content header that DefaultRequestHeaders.Add would reject, so it
            // must be stripped from the header dictionary and applied to the body instead.
            string contentType = ResolveContentType(request.ContentType, headers);
            var response = new EndpointTestResponse();
            // Redirects are not followed, so a 3xx status and its Location header come back to the
            // tester as-is.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };

            using (var client = new HttpClient(handler))
            
            {
                if (queryStrings != null)
                {
                    // Add the query string params to the url
                    string queryString = string.Join("&", queryStrings.Select(m =>Uri.EscapeDataString(m.Key) + "=" + Uri.EscapeDataString(m.Value)));

                    url = url + "?" + queryString;
                }

                if (headers != null)
                {
                    // Remove the auth header if we inject an impersonation context.
                    foreach (KeyValuePair<string, string> keyValuePair in headers.Where(header => scope == null || !header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)))
                    {
                        client.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }

                if (scope != null)
                {
                    // Replaces any caller-supplied Authorization header filtered out above with
                    // one carrying the scope's context Id.
                    client.DefaultRequestHeaders.Add("Authorization", $"PSU {scope.Context.Id}");
                }

                if (body == null)
                {
                    body = string.Empty;
                }

                using var httpRequest = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                // GET and HEAD are sent without content, so a body given for them is dropped.
                if (httpRequest.Method != HttpMethod.Get && httpRequest.Method != HttpMethod.Head)
                {
                    httpRequest.Content = CreateBodyContent(body, contentType);
                }
                using var httpResponse = await client.SendAsync(httpRequest, cancellationToken);

                response.StatusCode = (int)httpResponse.StatusCode;
                response.Body = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
                
                // JSON bodies are re-serialized indented for display; if parsing fails the raw
                // body is kept and the error is logged at information level.
                if (string.Equals(httpResponse.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var options = new JsonSerializerOptions { WriteIndented = true };
                        var jsonElement = JsonSerializer.Deserialize<JsonElement>(response.Body);

                        response.Body = JsonSerializer.Serialize(jsonElement, options);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogInformation(ex, "Failed to parse JSON.");
                    }
                }
                // Response and content headers are merged into one dictionary, with multiple
                // values joined by commas.
                response.Headers = httpResponse.Headers.Concat(httpResponse.Content.Headers).ToDictionary(m => m.Key, m => string.Join(",", m.Value));

                return response;
            }
           
        }

        /// <summary>
        /// Returns null when the test is unauthenticated, otherwise a scope for the effective
        /// identity, roles and permissions. The caller comes from the integrated request context
        /// or, failing that, from the authenticated HttpContext user's role and PSUPermission
        /// claims.
        /// </summary>
        private SecurityContextScope CreateTestContext(EndpointTestRequest request)
        {
            if (!request.Authenticate)
            {
                return null;
            }

            var currentContext = _requestContextAccessor.Current;

            if (currentContext == null)
            {
                var httpPrincipal = _httpContextAccessor.HttpContext?.User;

                if (httpPrincipal?.Identity?.IsAuthenticated == true)
                {
                    currentContext = new SecurityContext(
                        new Identity(httpPrincipal.Identity.Name ?? string.Empty),
                        httpPrincipal.FindAll("http://schemas.microsoft.com/ws/2008/06/identity/claims/role").Select(claim => claim.Value),
                        httpPrincipal.FindAll("PSUPermission").Select(claim => claim.Value),
                        null);
                }
            }

            // A context with no usable name, including no context at all, is rejected.
            if (string.IsNullOrWhiteSpace(currentContext?.Identity?.Name))
            {
                _logger.LogWarning("Rejecting authenticated endpoint test without a trusted caller context.");
                throw new UnauthorizedAccessException();
            }

            // Administrators, matched case-sensitively, may impersonate any user and any roles; a
            // null request.User falls back to the caller's name, and permissions are the distinct
            // patterns of the requested roles only.
            if (currentContext.Roles?.Contains("Administrator", StringComparer.Ordinal) == true)
            {
                return _authCache.CreateContextScope(
                    new Identity(request.User ?? currentContext.Identity.Name),
                    request.Roles,
                    (request.Roles ?? Array.Empty<string>())
                        .SelectMany(role => RolePermissions.GetPermissionPatterns(role, _database, _logger))
                        .Distinct(StringComparer.Ordinal)
                        .ToArray());
            }

            // Non-administrators may only name themselves (case-insensitive) and roles they hold,
            // e.g. holding {Operator, Reader} allows requesting {reader} but not {Administrator}.
            if ((request.User != null && !string.Equals(request.User, currentContext.Identity.Name, StringComparison.OrdinalIgnoreCase)) ||
                (request.Roles != null && !new HashSet<string>(currentContext.Roles ?? new List<string>(), StringComparer.OrdinalIgnoreCase).IsSupersetOf(request.Roles)))
            {
                _logger.LogWarning("Rejecting endpoint test impersonation by non-administrator {Identity}.", currentContext.Identity.Name);
                throw new UnauthorizedAccessException();
            }

            // The request is rewritten to the caller's name and to the caller's roles that were
            // requested, keeping the caller's casing; a null request.Roles means all of the
            // caller's roles.
            request.User = currentContext.Identity.Name;
            // The filter reads request.Roles before the new array is assigned, since ToArray
            // finishes before the assignment.
            request.Roles = (currentContext.Roles ?? new List<string>())
                .Where(role => request.Roles == null || request.Roles.Contains(role, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var requestedPermissions = request.Roles
                .SelectMany(role => RolePermissions.GetPermissionPatterns(role, _database, _logger));

            // Permissions are limited to those both held by the caller and granted by the
            // requested roles, so impersonation can never widen a non-administrator's rights.
            var permissions = PermissionPattern.Intersect(currentContext.Permissions ?? new List<string>(), requestedPermissions);

            return _authCache.CreateContextScope(
                currentContext.Identity,
                request.Roles,
                permissions);
        }

        /// <summary>
        /// Without a content type StringContent applies its default media type; otherwise the given
        /// one is used with UTF-8.
        /// </summary>
        private static StringContent CreateBodyContent(string body, string contentType)
        {
            return string.IsNullOrWhiteSpace(contentType)
                ? new StringContent(body, Encoding.UTF8)
                : new StringContent(body, Encoding.UTF8, contentType);
        }

        /// <summary>
        /// An explicit content type wins and any header copies are removed; otherwise the first
        /// "Content-Type" or "ContentType" header, matched case-insensitively, supplies the value
        /// and is removed. Both paths mutate the caller's dictionary.
        /// </summary>
        private static string ResolveContentType(string contentType, Dictionary<string, string> headers)
        {
            if (!string.IsNullOrWhiteSpace(contentType))
            {
                RemoveContentTypeHeaders(headers);
                return contentType;
            }

            if (headers == null)
            {
                return null;
            }

            var contentTypeHeader = headers.FirstOrDefault(m => m.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) || m.Key.Equals("ContentType", StringComparison.OrdinalIgnoreCase));

            // FirstOrDefault on a dictionary yields a default pair with a null key when nothing
            // matched.
            if (string.IsNullOrWhiteSpace(contentTypeHeader.Key))
            {
                return null;
            }

            RemoveContentTypeHeaders(headers);

            return contentTypeHeader.Value;
        }

        private static void RemoveContentTypeHeaders(Dictionary<string, string> headers)
        {
            if (headers == null)
            {
                return;
            }

            // Keys are copied with ToArray so entries can be removed without changing the
            // collection being enumerated.
            foreach (string key in headers.Keys.Where(m => m.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) || m.Equals("ContentType", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                headers.Remove(key);
            }
        }

        /// <summary>
        /// Doubles each single quote, including the typographic forms PowerShell also treats as
        /// single quotes, so the value stays literal inside '...', e.g. O'Brien becomes O''Brien;
        /// null becomes an empty string.
        /// </summary>
        internal static string Escape(string value)
        {
            return (value ?? "")
                .Replace("'", "''")
                .Replace("‘", "‘‘")
                .Replace("’", "’’")
                .Replace("‚", "‚‚")
                .Replace("‛", "‛‛");
        }
    }
}
