/*
 * Wraps ASP.NET Core's HTTP method matcher policy so that, on nodes holding Dashboard endpoints,
 * the method-mismatch endpoint it builds carries a private marker. GetEdges adds the marker when
 * the tree is built. The marker then makes AppliesToEndpoints accept the node and lets ApplyAsync
 * find it per request. If the request resolves to a regex API endpoint that also matches a
 * concrete non-dashboard route, ApplyAsync installs an unmarked copy.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Matching;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Universal.Server.Middleware;
using UniversalAutomation;
using Endpoint = Microsoft.AspNetCore.Http.Endpoint;

namespace Universal.Server.Routing
{
    internal sealed class RegexAppMethodMatcherPolicy : MatcherPolicy, INodeBuilderPolicy, IEndpointSelectorPolicy
    {
        private readonly HttpMethodMatcherPolicy _httpMethodPolicy = new();

        /// <summary>
        /// Lower orders run first, so this policy's nodes sit just before the method policy's; if
        /// that Order were 1000, this one is 999.
        /// </summary>
        public override int Order => _httpMethodPolicy.Order - 1;

        public bool AppliesToEndpoints(System.Collections.Generic.IReadOnlyList<Endpoint> endpoints)
        {
            // Nodes that already hold a marked endpoint must pass, so that ApplyAsync can see them
            // at selection time.
            if (endpoints.Any(endpoint => endpoint.Metadata.GetMetadata<AppMethodRejectionMetadata>() != null))
            {
                return true;
            }

            // Otherwise the node needs endpoints, at least one of them Dashboard and none dynamic;
            // only then is the method policy asked.
            if (endpoints.Count <= 0
                || !endpoints.Any(endpoint => endpoint.Metadata.GetMetadata<Dashboard>() != null)
                || !endpoints.All(endpoint => endpoint.Metadata.GetMetadata<IDynamicEndpointMetadata>() == null))
            {
                return false;
            }

            return ((INodeBuilderPolicy)_httpMethodPolicy).AppliesToEndpoints(endpoints);
        }

        public System.Collections.Generic.IReadOnlyList<PolicyNodeEdge> GetEdges(System.Collections.Generic.IReadOnlyList<Endpoint> endpoints)
        {
            var baseEdges = _httpMethodPolicy.GetEdges(endpoints);
            var edges = new PolicyNodeEdge[baseEdges.Count];

            for (var i = 0; i < baseEdges.Count; i++)
            {
                var edge = baseEdges[i];
                // A lone endpoint absent from the inputs was created by the method policy itself;
                // it is copied with the marker because endpoint metadata cannot be changed in
                // place.
                if (edge.Endpoints.Count == 1 && !endpoints.Contains(edge.Endpoints[0]))
                {
                    var endpoint = edge.Endpoints[0];
                    var metadata = endpoint.Metadata.Concat(new object[] { new AppMethodRejectionMetadata() });
                    edges[i] = new PolicyNodeEdge(edge.State, new[] { new Endpoint(endpoint.RequestDelegate, new EndpointMetadataCollection(metadata), endpoint.DisplayName) });
                    continue;
                }

                edges[i] = edge;
            }

            return edges;
        }

        public PolicyJumpTable BuildJumpTable(int exitDestination, System.Collections.Generic.IReadOnlyList<PolicyJumpTableEdge> edges)
        {
            // The edge states are the method policy's own, so its jump table routes them
            // unchanged.
            return _httpMethodPolicy.BuildJumpTable(exitDestination, edges);
        }

        public Task ApplyAsync(HttpContext httpContext, CandidateSet candidates)
        {
            // Only the first marked candidate is handled; the method returns after it whether or
            // not it replaced the endpoint.
            for (var i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].Endpoint.Metadata.GetMetadata<AppMethodRejectionMetadata>() != null)
                {
                    var apiService = httpContext.RequestServices.GetRequiredService<IApiService>();
                    var regexEndpoint = apiService.GetRegexEndpointByUrl(httpContext.Request.Path.Value ?? string.Empty, httpContext.Request.Method, new System.Collections.Generic.Dictionary<string, string>());
                    if (regexEndpoint != null && HasMatchingConcreteRoute(httpContext))
                    {
                        var endpoint = candidates[i].Endpoint;
                        // Keeps the delegate and display name, dropping only the marker.
                        var metadata = endpoint.Metadata.Where(item => item is not AppMethodRejectionMetadata);
                        httpContext.SetEndpoint(new Endpoint(endpoint.RequestDelegate, new EndpointMetadataCollection(metadata), endpoint.DisplayName));
                    }

                    return Task.CompletedTask;
                }
            }

            return Task.CompletedTask;
        }

        private static bool HasMatchingConcreteRoute(HttpContext httpContext)
        {
            // Each call scans every registered endpoint source, so its cost grows with the total
            // route count.
            return httpContext.RequestServices.GetServices<EndpointDataSource>()
                .SelectMany(source => source.Endpoints)
                .OfType<RouteEndpoint>()
                .Where(endpoint => endpoint.Metadata.GetMetadata<Dashboard>() == null)
                .Any(endpoint => RegexApiMiddleware.MatchesConcreteRoute(httpContext, endpoint));
        }

        /// <summary>
        /// Empty on purpose; only its presence in metadata is checked.
        /// </summary>
        internal sealed class AppMethodRejectionMetadata
        {
        }
    }
}
