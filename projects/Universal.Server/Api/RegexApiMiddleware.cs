using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;

namespace Universal.Server.Middleware;

/// <summary>
/// Runs the REST API endpoints whose URL is a regular expression: after routing found no route
/// for the request, the first such endpoint matching its path and method answers, with the
/// named groups as its parameters.
/// </summary>
public class RegexApiMiddleware
{
    private readonly RequestDelegate _next;

    public RegexApiMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (context.GetEndpoint() == null)
        {
            var apiService = context.RequestServices.GetRequiredService<IApiService>();
            var matchedVariables = new Dictionary<string, string>();
            var endpoint = apiService.GetRegexEndpointByUrl(context.Request.Path.Value ?? string.Empty, context.Request.Method, matchedVariables);
            if (endpoint != null)
            {
                await apiService.ExecuteAsync(context, endpoint, matchedVariables);
                return;
            }
        }

        await _next(context);
    }

    /// <summary>
    /// Whether the route's pattern matches the request's path and its methods (if it names any)
    /// the request's method.
    /// </summary>
    public static bool MatchesConcreteRoute(HttpContext context, RouteEndpoint endpoint)
    {
        var methods = endpoint.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods;
        if (methods?.Count > 0 && !methods.Contains(context.Request.Method, StringComparer.OrdinalIgnoreCase))
            return false;

        var matcher = new TemplateMatcher(new RouteTemplate(endpoint.RoutePattern), new RouteValueDictionary(endpoint.RoutePattern.Defaults));
        return matcher.TryMatch(context.Request.Path, new RouteValueDictionary());
    }
}
