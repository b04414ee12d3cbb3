/*
 * Authenticates requests whose Authorization header holds "PSU " followed by a GUID handle, by
 * looking that handle up in a shared security-context cache. A found context becomes a successful
 * ticket. A missing, malformed or unknown header returns NoResult rather than a failure, so other
 * schemes can still authenticate the request.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PowerShellUniversal.Authentication;

public class IntegratedHandler : AuthenticationHandler<IntegratedOptions>
{
    private readonly IIntegratedAuthCache _authCache;
    
    public IntegratedHandler(IOptionsMonitor<IntegratedOptions> options, ILoggerFactory logger, UrlEncoder encoder, ISystemClock clock, IIntegratedAuthCache authCache ) : base(options, logger, encoder, clock)
    {
        _authCache = authCache;
    }
    
    public IntegratedHandler(IOptionsMonitor<IntegratedOptions> options, ILoggerFactory logger, UrlEncoder encoder, IIntegratedAuthCache authCache ) : base(options, logger, encoder)
    {
        _authCache = authCache;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        await Task.CompletedTask;

        if (!Request.Headers.TryGetValue("Authorization", out var auth))
        {
            Logger.LogInformation("No 'Authorization' header found in the request.");
            return AuthenticateResult.NoResult();
        }

        // Only the first Authorization value is examined.
        var value = auth.FirstOrDefault();

        if (String.IsNullOrEmpty(value))
        {
            Logger.LogInformation("No 'Authorization' header found in the request.");
            return AuthenticateResult.NoResult();
        }

        // The prefix check ignores case, so "psu " also passes; the trailing space belongs to the
        // prefix.
        if (!value.StartsWith("PSU ", StringComparison.OrdinalIgnoreCase))
        {
            Logger.LogInformation("Invalid 'Authorization' header found in the request.");
            return AuthenticateResult.NoResult();
        }

        // Drops exactly the four prefix characters, so "PSU {guid}" leaves just the GUID text to
        // parse.
        value = value.Substring(4);

        if (!Guid.TryParse(value, out var handle))
        {
            Logger.LogInformation("Invalid 'Authorization' header found in the request.");
            return AuthenticateResult.NoResult();
        }

        var context = _authCache.Get(handle);

        if (context is null)
        {
            Logger.LogInformation("Security context not found.");
            return AuthenticateResult.NoResult();
        }

        // The principal is built from the cached context before Success records the result that is
        // returned.
        var authenticationTicket = new IntegratedResultContent(context, Context, Scheme, this.Options);
        authenticationTicket.BuildPrincipal();

        authenticationTicket.Success();
        return authenticationTicket.Result;
    }
}
