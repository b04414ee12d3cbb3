/*
 * Sets up a Basic authentication scheme whose credential check runs in stages on each request.
 * Every attempt fails until the startup state reports Ready. After that, the local identity store
 * is tried first; it applies the password expiration setting from the first Settings row and turns
 * the account's comma-separated role names into role claims. If no local account matches, the
 * request headers, cookies and connection details go to the security proxy along with the
 * credentials. In both success paths the username fills any missing name claims, and the claims
 * evaluator may reshape the principal before its claims are accepted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;
using System.Management.Automation;
using System.Text.Json;
using AspNetCore.Authentication.Basic;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PowerShellUniversal.Services;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using UniversalAutomation;
using Universal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;

namespace PowerShellUniversal
{
    /// <summary>
    /// Always enabled. It registers no extra services and does nothing in Configure, so all of its
    /// behaviour lives in the credential-validation event set up in AddAuthentication.
    /// </summary>
    public class BasicAuthenticationMethod : IAuthenticationMethod
    {
        public string SchemeName => BasicDefaults.AuthenticationScheme;
        public bool DynamicConfiguration => false;
        public bool SupportsAuthentication { get; } = true;

        public bool IsEnabled(IServiceProvider serviceProvider)
        {
            return true;
        }

        public void AddServices(IServiceCollection services)
        {
        }

        public void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration)
        {
            // AddBasic with no scheme argument registers under BasicDefaults.AuthenticationScheme,
            // the same name that SchemeName reports.
            builder.AddBasic(options =>
            {
                // Challenges from this scheme do not send a WWW-Authenticate header, so browsers
                // do not show their built-in login prompt.
                options.SuppressWWWAuthenticateHeader = true;

                options.Events.OnValidateCredentials = async context =>
                {
                    var startupState = context.HttpContext.RequestServices.GetRequiredService<IStartupStateService>();
                    var state = startupState.Current;
                    // Any status other than Ready fails validation before the other services are
                    // resolved or the credentials are looked at.
                    if (state.Status != StartupStateStatus.Ready)
                    {
                        context.ValidationFailed();
                        return;
                    }

                    var identity = context.HttpContext.RequestServices.GetRequiredService<UniversalAutomation.IIdentityService>();
                    var uaContext = context.HttpContext.RequestServices.GetRequiredService<PowerShellUniversal.IDatabase>();
                    var securityProxy = context.HttpContext.RequestServices.GetRequiredService<Universal.ISecurityProxy>();
                    var logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<BasicAuthenticationMethod>>();
                    var claimsEvaluator = context.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>();
                    var httpContext = context.HttpContext;

                    // First check to see if this is a local account
                    var localAccount = identity?.ValidatePassword(context.Username, context.Password);
                    // A non-null account means the local store accepted the password. The security
                    // proxy is then never consulted, even when the local sign-in goes on to fail
                    // on expiry.
                    if (localAccount != null)
                    {
                        // First() needs at least one Settings row; an empty table throws here
                        // instead of failing validation.
                        var settings = uaContext.GetTable<Settings>().First();
                        // An account with no PasswordLastSet, or 0 expiration days, never expires. With
                        // 90 expiration days and a password set on the 1st, sign-in fails after the 91st (UTC).
                        if (settings.PasswordExpirationDays > 0 && localAccount.PasswordLastSet.HasValue && localAccount.PasswordLastSet.Value.AddDays(settings.PasswordExpirationDays) < DateTime.UtcNow)
                        {
                            context.ValidationFailed();
                            return;
                        }

                        var claims = new List<Claim>();
                        // A blank or whitespace username adds no name claims, so the identity then
                        // carries only role claims.
                        if (!string.IsNullOrWhiteSpace(context.Username))
                        {
                            if (claims.All(c => c.Type != ClaimTypes.NameIdentifier))
                            {
                                claims.Add(new Claim(ClaimTypes.NameIdentifier, context.Username, "http://www.w3.org/2001/XMLSchema#string", context.Options.ClaimsIssuer));
                            }

                            if (claims.All(c => c.Type != ClaimTypes.Name))
                            {
                                claims.Add(new Claim(ClaimTypes.Name, context.Username, "http://www.w3.org/2001/XMLSchema#string", context.Options.ClaimsIssuer));
                            }
                        }

                        // A RoleName of "Admin,Reader" gives two role claims, and a null RoleName
                        // gives none. Split does not trim, so "Admin, Reader" yields a role of "
                        // Reader" with a leading space.
                        var roleClaims = localAccount.RoleName?.Split(",").Select(r => new Claim(ClaimTypes.Role, r)).ToArray();
                        if (roleClaims != null)
                        {
                            claims.AddRange(roleClaims);
                        }

                        // The scheme name becomes the identity's authentication type, which is
                        // what marks the identity as authenticated.
                        var basePrincipal = new ClaimsPrincipal(new ClaimsIdentity(claims, context.Scheme.Name));
                        // Only the claims of the evaluated principal are passed to
                        // ValidationSucceeded, which builds the final identity from them.
                        var modifiedPrincipal = await claimsEvaluator.EvaluateAsync(basePrincipal, httpContext, false).ConfigureAwait(false);
                        context.ValidationSucceeded(modifiedPrincipal.Claims);
                        return;
                    }

                    // Properties
                    var headers = new Dictionary<string, string>();
                    // Only the first value of each header is kept, and a header with no values is
                    // stored as an empty string.
                    foreach (var header in httpContext.Request.Headers)
                    {
                        headers.Add(header.Key, header.Value.FirstOrDefault() ?? string.Empty);
                    }

                    var cookies = new Dictionary<string, string>();
                    foreach (var cookie in httpContext.Request.Cookies)
                    {
                        cookies.Add(cookie.Key, cookie.Value);
                    }

                    // The address entries are added only when the address is known, but both ports
                    // are always added, as decimal strings.
                    var connectionInfo = new Dictionary<string, string>();
                    if (httpContext.Connection.LocalIpAddress != null)
                        connectionInfo.Add("LocalIpAddress", httpContext.Connection.LocalIpAddress.ToString());

                    if (httpContext.Connection.RemoteIpAddress != null)
                        connectionInfo.Add("RemoteIpAddress", httpContext.Connection.RemoteIpAddress.ToString());

                    connectionInfo.Add("LocalPort", httpContext.Connection.LocalPort.ToString());
                    connectionInfo.Add("RemotePort", httpContext.Connection.RemotePort.ToString());

                    // The proxy receives the raw username and password plus the request details
                    // gathered above. Any internal error message is logged whether or not
                    // authentication succeeded.
                    var authResult = await securityProxy.AuthenticateAsync(context.Username, context.Password, connectionInfo, headers, cookies);
                    if (!string.IsNullOrEmpty(authResult.InternalErrorMessage))
                    {
                        logger.LogError(authResult.InternalErrorMessage);
                    }

                    if (authResult.Success)
                    {
                        var claims = new List<Claim>();
                        if (authResult.Claims != null)
                        {
                            // Proxy claims are copied by type, value and value type only, so they
                            // get the default issuer.
                            claims.AddRange(authResult.Claims.Select(x => new Claim(x.Type, x.Value, x.ValueType)));
                        }
                        // Username claims are added only for types the proxy did not already
                        // supply, so a name or name identifier from the proxy takes precedence.
                        if (!string.IsNullOrWhiteSpace(context.Username))
                        {
                            if (claims.All(c => c.Type != ClaimTypes.NameIdentifier))
                            {
                                claims.Add(new Claim(ClaimTypes.NameIdentifier, context.Username, "http://www.w3.org/2001/XMLSchema#string", context.Options.ClaimsIssuer));
                            }

                            if (claims.All(c => c.Type != ClaimTypes.Name))
                            {
                                claims.Add(new Claim(ClaimTypes.Name, context.Username, "http://www.w3.org/2001/XMLSchema#string", context.Options.ClaimsIssuer));
                            }
                        }

                        var basePrincipal = new ClaimsPrincipal(new ClaimsIdentity(claims, context.Scheme.Name));
                        var modifiedPrincipal = await claimsEvaluator.EvaluateAsync(basePrincipal, httpContext, false).ConfigureAwait(false);
                        context.ValidationSucceeded(modifiedPrincipal.Claims);
                    }
                    else
                    {
                        context.ValidationFailed();
                    }
                };
            });
        }

        public void Configure(IServiceProvider serviceProvider, IAuthenticationSchemeProvider authenticationSchemeProvider)
        {
        }
    }
}
