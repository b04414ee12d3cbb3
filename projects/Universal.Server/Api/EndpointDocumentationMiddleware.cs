using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Api;
using Universal.Server.Services;

namespace Universal.Server.Middleware;

/// <summary>
/// Serves the API documentation for requests no route took: /endpoints.json and the URLs of
/// endpointDocumentation.ps1 (EndpointDocService.Handle). /swagger, /endpoints.json and documents
/// marked with authentication need a signed-in caller unless the settings allow anonymous API
/// documentation.
/// </summary>
public class EndpointDocumentationMiddleware
{
    private readonly RequestDelegate _next;

    public EndpointDocumentationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        var docService = (EndpointDocService)context.RequestServices.GetRequiredService<IEndpointDocService>();
        if (context.GetEndpoint() == null && await docService.IsSecureDocumentUrlAsync(path))
        {
            var status = await ApiService.AuthorizeAsync(context, true, null);
            if (status != 0)
            {
                context.Response.StatusCode = status;
                return;
            }
        }

        if (context.GetEndpoint() == null && await docService.Handle(context))
            return;

        await _next(context);
    }
}
