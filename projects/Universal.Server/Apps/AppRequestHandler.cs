using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PowerShellUniversal;
using Universal.Server.Services;
using Universal.Server.Utilities;
using UniversalDashboard.Interfaces;
using HttpEndpoint = Microsoft.AspNetCore.Http.Endpoint;

namespace Universal.Server.Apps;

/// <summary>
/// Serves a running app at its base URL: the page whose URL matches the rest of the path (the
/// first page at the base URL itself) is run in the app's host and its components are written
/// as HTML. This is a plain stand-in for the app framework's browser client, which is not in
/// the tree: it knows the components of the framework stand-in (typography, raw HTML) and
/// writes any other output as text.
/// </summary>
public static class AppRequestHandler
{
    public const string SessionCookie = "PSUAppSession";

    public static IEnumerable<HttpEndpoint> CreateEndpoints(Dashboard dashboard)
    {
        var baseUrl = "/" + (dashboard.BaseUrl ?? string.Empty).Trim('/');
        var patterns = baseUrl == "/" ? new[] { "/", "/{**path}" } : new[] { baseUrl, baseUrl + "/{**path}" };
        foreach (var pattern in patterns)
        {
            // Below the other routes, so that an app at "/" does not hide them.
            var builder = new RouteEndpointBuilder(context => HandleAsync(context, dashboard.Id), RoutePatternFactory.Parse(pattern), int.MaxValue)
            {
                DisplayName = "App " + dashboard.Name
            };
            builder.Metadata.Add(new HttpMethodMetadata(new[] { HttpMethods.Get, HttpMethods.Head }));
            yield return builder.Build();
        }
    }

    private static async Task HandleAsync(HttpContext context, long dashboardId)
    {
        var manager = context.RequestServices.GetRequiredService<IDashboardManager>();
        if (manager.GetDashboardProxy(dashboardId) is not DashboardProcess process || !process.IsAvailable)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }

        var dashboard = process.Dashboard;
        var status = await ApiService.AuthorizeAsync(context, dashboard.Authenticated, dashboard.Role);
        if (status != 0)
        {
            context.Response.StatusCode = status;
            return;
        }

        if (!context.Request.Cookies.TryGetValue(SessionCookie, out var sessionId) || !Guid.TryParse(sessionId, out _))
        {
            sessionId = Guid.NewGuid().ToString();
            context.Response.Cookies.Append(SessionCookie, sessionId, new CookieOptions { HttpOnly = true, Path = "/" + (dashboard.BaseUrl ?? string.Empty).Trim('/') });
        }

        var roles = context.User.Claims.Where(m => m.Type == context.User.Identities.FirstOrDefault()?.RoleClaimType).Select(m => m.Value).ToList();
        var pageId = Guid.NewGuid().ToString();
        var json = await process.GetDashboardJson(new DashboardInfo
        {
            SessionId = sessionId,
            PageId = pageId,
            Roles = roles,
            ClaimsPrincipal = context.User.ToSerializableClaimPrincipal()
        });
        if (string.IsNullOrEmpty(json))
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }

        var app = JObject.Parse(json);
        var pages = (app["pages"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        var path = context.Request.RouteValues["path"]?.ToString()?.Trim('/') ?? string.Empty;
        var page = path.Length == 0
            ? pages.FirstOrDefault()
            : pages.FirstOrDefault(m => string.Equals(m.Value<string>("url")?.Trim('/'), path, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.Value<string>("name"), path, StringComparison.OrdinalIgnoreCase));
        if (page == null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var html = new StringBuilder();
        var title = app.Value<string>("title") ?? dashboard.Name;
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(title)).Append("</title></head><body>");
        html.Append("<h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>");
        html.Append("<nav>").AppendJoin(" | ", pages.Select(m => $"<a href=\"{WebUtility.HtmlEncode(("/" + (dashboard.BaseUrl ?? string.Empty).Trim('/') + "/" + m.Value<string>("url")?.Trim('/')).Replace("//", "/"))}\">{WebUtility.HtmlEncode(m.Value<string>("name"))}</a>")).Append("</nav>");
        html.Append("<main>");

        var endpointId = page.Value<string>("content");
        if (!string.IsNullOrEmpty(endpointId))
        {
            var response = await process.ExecuteEndpoint(new DashboardExecuteEndpointRequest
            {
                EndpointId = endpointId,
                SessionId = sessionId,
                PageId = pageId,
                UserName = context.User.Identity?.Name,
                Roles = roles,
                ClaimsPrincipal = context.User.ToSerializableClaimPrincipal(),
                Headers = context.Request.Headers.Select(m => new KeyValue { Key = m.Key, Value = m.Value.ToString() }).ToList(),
                Query = context.Request.Query.Select(m => new KeyValue { Key = m.Key, Value = m.Value.ToString() }).ToList(),
                Cookies = context.Request.Cookies.Select(m => new KeyValue { Key = m.Key, Value = m.Value }).ToList()
            });

            if (response.Type == ExecutionResultType.Success)
            {
                Render(html, string.IsNullOrEmpty(response.Data) ? null : JToken.Parse(response.Data));
            }
            else
            {
                html.Append("<div class=\"error\">").Append(WebUtility.HtmlEncode(response.ExtendedErrorMessage ?? response.Type.ToString())).Append("</div>");
            }
        }

        html.Append("</main></body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(html.ToString());
    }

    private static void Render(StringBuilder html, JToken token)
    {
        switch (token)
        {
            case null:
                return;
            case JArray array:
                foreach (var item in array)
                    Render(html, item);
                return;
            case JObject component when component.Value<string>("type") is { } type:
                switch (type)
                {
                    case "mu-typography":
                        html.Append("<p>").Append(WebUtility.HtmlEncode(component.Value<string>("text"))).Append("</p>");
                        break;
                    case "rawHtml":
                        html.Append(component.Value<string>("markup"));
                        break;
                    default:
                        html.Append("<div data-type=\"").Append(WebUtility.HtmlEncode(type)).Append("\">");
                        Render(html, component["content"] ?? component["children"]);
                        html.Append("</div>");
                        break;
                }
                return;
            case JValue value:
                html.Append("<span>").Append(WebUtility.HtmlEncode(value.ToString())).Append("</span>");
                return;
            default:
                html.Append("<pre>").Append(WebUtility.HtmlEncode(token.ToString())).Append("</pre>");
                return;
        }
    }
}
