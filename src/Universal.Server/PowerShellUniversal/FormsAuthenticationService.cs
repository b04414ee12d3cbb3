/*
 * Signs users in with a user name and password, then turns the outcome into a cookie principal.
 * AuthenticateAsync first requires an enabled form authentication method and then tries the local
 * identity store. If no identity matches, it either grants a fixed administrator result in Demo
 * run mode or passes the credentials to the security proxy, along with request headers, cookies
 * and connection details. Authorize takes the resulting AuthenticationResult, builds a "Cookies"
 * identity from its user name and claims, and runs that identity through the claims evaluator to
 * get the final principal.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using PowerShellUniversal;
using Security = PowerShellUniversal.Security;
using Universal;
using System.Security.Claims;
using UniversalAutomation;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal
{
    public class FormsAuthenticationService : IFormsAuthenticationService
    {
        /// <summary>
        /// ClaimsTransformation and PermissionHandler look for this same issuer string to tell
        /// whether a principal's claims have already been evaluated.
        /// </summary>
        private const string Issuer = "https://www.identity-issuer.example";
        private ISecurityProxy _securityProxy;
        private IIdentityService _identityService;
        private IHttpContextAccessor _httpContextAccessor;
        private IConfigurationService _configService;
        private ILogger<FormsAuthenticationService> _log; 
        private IClaimsEvaluator _claimsEvaluator;
        private IDatabase _database;

        public FormsAuthenticationService(ISecurityProxy securityProxy, IIdentityService identityService,
            IHttpContextAccessor httpContextAccessor, IConfigurationService configService, ILogger<FormsAuthenticationService> logger, IClaimsEvaluator claimsEvaluator, IDatabase database)
        {
            _securityProxy = securityProxy;
            _identityService = identityService;
            _httpContextAccessor = httpContextAccessor;
            _configService = configService;
            _log = logger;
            _claimsEvaluator = claimsEvaluator;
            _database = database;
        }

        public async Task<Security.AuthenticationResult> AuthenticateAsync(Credential credential)
        {
            var httpContext = _httpContextAccessor.HttpContext;
            // True when at least one Form authentication method exists that is not disabled.
            // Without one, the call returns an unsuccessful result before the HTTP context is
            // checked.
            var authMethodCount = _database.GetTable<AuthenticationMethod>().Exists(m => m.Type == AuthenticationMethodType.Form && m.Disabled == false);

            if (!authMethodCount) {
                return new Security.AuthenticationResult() { Success = false };
            }

            if (httpContext == null)
            {
                throw new Exception("HttpContext is null.");
            }

            var result = new Security.AuthenticationResult()
            {
                Success = false
            };

            // A non-null identity means the local store accepted the password. A null result sends
            // the credentials on to the Demo or proxy branch below, so a local mismatch is not the
            // final answer.
            var identity = _identityService.ValidatePassword(credential.UserName, credential.Password);

            if (identity is not null)
            {
                // Passwords expire 90 days after PasswordLastSet. A password set 100 days ago
                // returns Expired with Success still false, while a null date is never treated as
                // expired.
                if (identity.PasswordLastSet != null && identity.PasswordLastSet.Value.AddDays(90) < DateTime.UtcNow)
                {
                    result.Expired = true;
                    return result;
                }

                if (identity.PasswordLastSet == null)
                {
                    // A missing date is set to now on the identity returned by ValidatePassword,
                    // so the 90-day window starts from this sign-in.
                    identity.PasswordLastSet = DateTime.UtcNow;
                }

                result.Success = true;
                result.UserName = identity.Name;

                // Each role name becomes a standard role-type string claim. An identity with no
                // roles still gets an empty claim list rather than null.
                var roleClaims = new List<Security.Claim>();
                if (identity.Roles != null)
                {
                    foreach (var role in identity.Roles)
                    {
                        roleClaims.Add(new Security.Claim()
                        {
                            Type = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                            Value = role,
                            ValueType = "http://www.w3.org/2001/XMLSchema#string"
                        });
                    }
                }
                result.Claims = roleClaims;
            }
            else
            {
                var headers = new Dictionary<string, string>();
                var cookies = new Dictionary<string, string>();
                var requestHeaders = new Dictionary<string, string>();

                foreach (var header in httpContext.Request.Headers)
                {
                    // Only the first value of each request header is kept; any further values of
                    // that header are dropped.
                    headers.Add(header.Key, header.Value.FirstOrDefault()?.ToString());
                }

                foreach (var cookie in httpContext.Request.Cookies)
                {
                    cookies.Add(cookie.Key, cookie.Value);
                }

                // Connection details go into their own dictionary under fixed keys. The IP entries
                // are left out when the address is null, while both ports are always added.
                if (httpContext.Connection.LocalIpAddress != null)
                {
                    requestHeaders.Add("LocalIpAddress", httpContext.Connection.LocalIpAddress.ToString());
                }

                if (httpContext.Connection.RemoteIpAddress != null)
                {
                    requestHeaders.Add("RemoteIpAddress", httpContext.Connection.RemoteIpAddress.ToString());
                }

                requestHeaders.Add("LocalPort", httpContext.Connection.LocalPort.ToString());
                requestHeaders.Add("RemotePort", httpContext.Connection.RemotePort.ToString());

                // In Demo run mode, any credentials the local store rejects sign in as Admin with
                // the Administrator role and a PSUPermission of ".*", which PermissionHandler
                // matches against every permission.
                if (_configService.GetSetting(ConfigurationSetting.RunMode) == "Demo")
                {
                    result = new Security.AuthenticationResult
                    {
                        UserName = "Admin",
                        Success = true,
                        Claims = new List<Security.Claim>()
                        {
                            new Security.Claim()
                            {
                                Type = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                                Value = "Administrator",
                                ValueType = "http://www.w3.org/2001/XMLSchema#string"
                            },
                            new Security.Claim()
                            {
                                Type = "PSUPermission",
                                Value = ".*",
                                ValueType = "http://www.w3.org/2001/XMLSchema#string"
                            }
                        }
                    };
                }
                else
                {
                    // The proxy's result is returned unchanged; a non-empty InternalErrorMessage
                    // is also written to the error log.
                    result = await _securityProxy.AuthenticateAsync(credential.UserName, credential.Password, requestHeaders, headers, cookies);

                    if (!string.IsNullOrEmpty(result.InternalErrorMessage))
                    {
                        _log.LogError(result.InternalErrorMessage);
                    }
                }
            }

            return result;
        }

        public async Task<ClaimsPrincipal> Authorize(Security.AuthenticationResult result)
        {
            var httpContext = _httpContextAccessor.HttpContext;
            var username = result.UserName;

            // Every principal gets a name claim and a hash claim holding a new GUID, both stamped
            // with Issuer, so two sign-ins by the same user differ in the hash value.
            var claims = new List<Claim>()
            {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", username, "http://www.w3.org/2001/XMLSchema#string", Issuer),
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/hash", Guid.NewGuid().ToString(), "http://www.w3.org/2001/XMLSchema#string", Issuer)
             };

            if (result.Claims != null)
            {
                foreach (var claim in result.Claims)
                {
                    // Claims from the authentication result keep their own Issuer. The role claims
                    // built in AuthenticateAsync set none, so they get the Claim default issuer.
                    claims.Add(new Claim(claim.Type, claim.Value, claim.ValueType, claim.Issuer));
                }
            }
            // The "Cookies" authentication type makes this identity count as authenticated. The
            // evaluator then gets the current HTTP context and false, unlike the null context and
            // true passed by ClaimsTransformation and PermissionHandler.
            var identity = new ClaimsIdentity("Cookies");

            identity.AddClaims(claims);

            var principal = new ClaimsPrincipal(identity);

            principal = await _claimsEvaluator.EvaluateAsync(principal, httpContext, false, null);

            return principal;
        }
    }
}
