/*
 * Defines an authentication handler that fails every attempt with a fixed message, along with the
 * empty options type it is bound to. Requests that authenticate through this scheme never get an
 * authenticated user.
 */
using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PowerShellUniversal
{
    public class DenyAuthHandler : AuthenticationHandler<DenyAuthSchemeOptions>
    {
        public DenyAuthHandler(IOptionsMonitor<DenyAuthSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, ISystemClock clock) : base(options, logger, encoder, clock) {}

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // No request data or credentials are inspected; the result is a failure even when
            // credentials are present.
            return Task.FromResult(AuthenticateResult.Fail(new Exception("Authentication is current disabled.")));
        }
    }

	public class DenyAuthSchemeOptions : AuthenticationSchemeOptions { }
}
