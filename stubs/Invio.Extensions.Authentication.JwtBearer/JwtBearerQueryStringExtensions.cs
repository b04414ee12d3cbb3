// Stand-in for the Invio.Extensions.Authentication.JwtBearer package, which no package registry
// serves. Written from this code base's one call (AddJwtBearerQueryStringAuthentication with
// QueryStringParameterName "app_token"): every JwtBearer scheme also takes its token from that
// query parameter, for requests that cannot set an Authorization header.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Invio.Extensions.Authentication.JwtBearer;

public class JwtBearerQueryStringOptions
{
    /// <summary>The query parameter that carries the token.</summary>
    public string QueryStringParameterName { get; set; } = "access_token";
}

public static class JwtBearerQueryStringExtensions
{
    public static IServiceCollection AddJwtBearerQueryStringAuthentication(this IServiceCollection services, Action<JwtBearerQueryStringOptions> configure)
    {
        services.Configure(configure);
        services.AddSingleton<IPostConfigureOptions<JwtBearerOptions>, JwtBearerQueryStringPostConfigure>();
        return services;
    }
}

/// <summary>
/// Runs the scheme's own OnMessageReceived first; when it found no token and the request has no
/// Authorization header, the query parameter's value is the token.
/// </summary>
internal sealed class JwtBearerQueryStringPostConfigure : IPostConfigureOptions<JwtBearerOptions>
{
    private readonly JwtBearerQueryStringOptions _options;

    public JwtBearerQueryStringPostConfigure(IOptions<JwtBearerQueryStringOptions> options)
    {
        _options = options.Value;
    }

    public void PostConfigure(string name, JwtBearerOptions options)
    {
        options.Events ??= new JwtBearerEvents();
        var inner = options.Events.OnMessageReceived;
        options.Events.OnMessageReceived = async context =>
        {
            if (inner != null)
            {
                await inner(context);
            }

            if (string.IsNullOrEmpty(context.Token) && !context.Request.Headers.ContainsKey("Authorization"))
            {
                var value = context.Request.Query[_options.QueryStringParameterName].ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    context.Token = value;
                }
            }
        };
    }
}
