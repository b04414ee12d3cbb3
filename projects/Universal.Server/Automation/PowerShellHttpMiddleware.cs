using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Automation.Middleware;

/// <summary>
/// Runs the Http middleware scripts (New-PSUMiddleware -Type Http) around every request: the rest
/// of the ASP.NET Core pipeline is the operation their $Next reaches. A legacy script that returns
/// $false has answered the request itself; a denied request gets 403, a failed one 500.
/// </summary>
public sealed class PowerShellHttpMiddleware(RequestDelegate next, IMiddlewarePipeline pipeline)
{
    public async Task InvokeAsync(HttpContext httpContext)
    {
        if (!pipeline.HasMiddleware(MiddlewareType.Http))
        {
            await next(httpContext);
            return;
        }

        var context = new HttpMiddlewareContext(httpContext)
        {
            CancellationToken = httpContext.RequestAborted,
            Identity = httpContext.User?.Identity?.Name
        };

        try
        {
            await pipeline.InvokeAsync(context, _ => next(httpContext));
        }
        catch (MiddlewareException) when (context.ResponseHandled || httpContext.Response.HasStarted)
        {
        }
        catch (MiddlewareRejectedException)
        {
            httpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
        }
        catch (MiddlewareFailedException)
        {
            httpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
        }
    }
}

public static class PowerShellHttpMiddlewareExtensions
{
    /// <summary>
    /// The middleware kept in .universal/middleware.ps1 (New-PSUMiddleware), which the admin
    /// console writes and the pipeline reads from the table.
    /// </summary>
    public static IServiceCollection AddMiddlewareConfiguration(this IServiceCollection services)
        => services.AddTransient<IConfigurationScript>(provider => new ResourceConfigurationScript<PowerShellMiddleware>(provider, "middleware.ps1"));

    public static IApplicationBuilder UsePowerShellMiddleware(this IApplicationBuilder app)
        => app.UseMiddleware<PowerShellHttpMiddleware>();
}
