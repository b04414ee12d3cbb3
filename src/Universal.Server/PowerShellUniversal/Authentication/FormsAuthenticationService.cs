/*
 * Checks form login credentials against several sources in a fixed order: locally stored
 * identities with password expiry, then the Windows authenticator, then Demo mode, and finally the
 * security proxy with request headers, cookies and connection details. Authorize turns a
 * successful result into a cookie principal and passes it to the claims evaluator for roles and
 * permissions. Both methods read the current request through the HTTP context accessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions; using UniversalAutomation;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Authentication
{
    public class FormsAuthenticationService : IFormsAuthenticationService
    {
        private global::Universal.ISecurityProxy securityProxy;
        private UniversalAutomation.IIdentityService identityService;
        private IHttpContextAccessor httpContextAccessor; private IConfigurationService ConfigService;
        private ILogger<FormsAuthenticationService> _logger;
        private IClaimsEvaluator claimsEvaluator;
        private IDatabase database;
        private IWindowsAuthenticator windowsAuthenticator;
        private IStartupStateService startupState;
        private const string Issuer = "https://www.identity.example";
        public FormsAuthenticationService(global::Universal.ISecurityProxy securityProxy, UniversalAutomation.IIdentityService identityService, IHttpContextAccessor httpContextAccessor, IConfigurationService configService, ILogger<FormsAuthenticationService> logger, IClaimsEvaluator claimsEvaluator, IDatabase database, IWindowsAuthenticator windowsAuthenticator, IStartupStateService startupState)
        {
            this.securityProxy = securityProxy;
            this.identityService = identityService;
            this.httpContextAccessor = httpContextAccessor;
            this.ConfigService = configService;
            _logger = logger;
            this.claimsEvaluator = claimsEvaluator;
            this.database = database;
            this.windowsAuthenticator = windowsAuthenticator;
            this.startupState = startupState;
        }
        /// <summary>
        /// Fails early until startup has reached Ready, and when no enabled form authentication
        /// method exists. Both checks come before the HttpContext check, so they return false
        /// rather than throw.
        /// </summary>
        public async Task<Security.AuthenticationResult> AuthenticateAsync(Credential credential)
        {
            if (startupState.Current.Status != StartupStateStatus.Ready)
            {
                return new Security.AuthenticationResult { Success = false };
            }
            var httpContext = httpContextAccessor.HttpContext;

            if (!database.GetTable<AuthenticationMethod>().Exists(m => m.Type == AuthenticationMethodType.Form && m.Disabled == false))
            {
                return new Security.AuthenticationResult { Success = false };
            }

            if (httpContext == null)
            {
                throw new Exception("HttpContext is null.");
            }

            var result = new Security.AuthenticationResult { Success = false };

            var identity = identityService.ValidatePassword(credential.UserName, credential.Password);

            if (identity != null)
            {
                var settings = database.GetTable<Settings>().First();

                // 0 expiration days (the default) lets passwords never expire, as 0 lifts the token lifetime limit.
                if (settings.PasswordExpirationDays > 0 && identity.PasswordLastSet?.AddDays(settings.PasswordExpirationDays) < DateTime.UtcNow)
                {
                    result.Expired = true;
                    return result;
                }

                // Sets the date only on the returned object; nothing here saves it.
                identity.PasswordLastSet ??= DateTime.UtcNow;

                result.Success = true;
                result.UserName = identity.Name;

                var resultClaims = new List<Security.Claim>();

                // Local identities get role claims straight from their assigned roles, not from
                // the claims evaluator.
                if (identity.Roles != null)
                {
                    foreach (var roleName in identity.Roles)
                    {
                        resultClaims.Add(new Security.Claim() { Type = ClaimTypes.Role, Value = roleName, ValueType = ClaimValueTypes.String });
                    }
                }

                result.Claims = resultClaims;

                return result;
            }
            else
            {
                // The Windows login is tried only with a non-empty user name and password. If it
                // fails, its result is replaced by a later one.
                if (credential.UserName.IsNotNullOrEmpty() && credential.Password.IsNotNullOrEmpty())
                {
                    var localAuth = await windowsAuthenticator.LoginAsync(credential.UserName, credential.Password);
                    result = localAuth;

                    if (result.Success)
                    {
                        return result;
                    }
                }
            }

            var headers = new Dictionary<string, string>();

            foreach (var header in httpContext.Request.Headers)
            {
                // Only the first value of each header is kept, and headers with an empty first
                // value are dropped.
                var val = header.Value.FirstOrDefault();

                if (!string.IsNullOrEmpty(val))
                {
                    headers.Add(header.Key, val);
                }
            }

            var cookies = new Dictionary<string, string>();

            foreach (var cookie in httpContext.Request.Cookies)
            {
                cookies.Add(cookie.Key, cookie.Value);
            }

            var endpoint = new Dictionary<string, string>();

            if (httpContext.Connection.LocalIpAddress != null)
            {
                endpoint.Add("LocalIpAddress", httpContext.Connection.LocalIpAddress.ToString());
            }

            if (httpContext.Connection.RemoteIpAddress != null)
            {
                endpoint.Add("RemoteIpAddress", httpContext.Connection.RemoteIpAddress.ToString());
            }

            endpoint.Add("LocalPort", httpContext.Connection.LocalPort.ToString());
            endpoint.Add("RemotePort", httpContext.Connection.RemotePort.ToString());

            // Demo mode accepts any credentials that got this far and returns a fixed admin result
            // with an all-matching permission pattern.
            if (ConfigService.GetSetting(ConfigurationSetting.Mode) == "Demo")
            {
                return new Security.AuthenticationResult { UserName = "Admin", Success = true, Claims = new List<Security.Claim>(new Security.Claim[] {
                    new Security.Claim() { Type = ClaimTypes.Role, Value = "Administrator", ValueType = ClaimValueTypes.String },
                    new Security.Claim() { Type = "PSUPermission", Value = ".*", ValueType = ClaimValueTypes.String }
                }) };
            }

            // The security proxy gives the final answer, and whatever it returns is passed back
            // even when Success is false.
            result = await securityProxy.AuthenticateAsync(credential.UserName, credential.Password, endpoint, headers, cookies);

            if (!string.IsNullOrEmpty(result.InternalErrorMessage))
            {
                _logger.LogError(result.InternalErrorMessage);
            }

            return result;
        }

        /// <summary>
        /// Expects a result with a user name and throws without one. Evaluation is called with
        /// caching off, so each login is evaluated in full.
        /// </summary>
        public async Task<ClaimsPrincipal> Authorize(Security.AuthenticationResult result)
        {
            var httpContext = httpContextAccessor.HttpContext;
            var username = result.UserName;

            if (username == null)
            {
                throw new Exception("UserName is null.");
            }

            // The Hash claim holds a new GUID for each call, so principals built for separate
            // logins differ even for the same user.
            var claims = new List<Claim> { new Claim(ClaimTypes.Name, username, ClaimValueTypes.String, Issuer), new Claim(ClaimTypes.Hash, Guid.NewGuid().ToString(), ClaimValueTypes.String, Issuer) };

            if (result.Claims != null)
            {
                foreach (var c in result.Claims)
                {
                    // Claims keep the type, value type and issuer from the authentication result.
                    claims.Add(new Claim(c.Type, c.Value, c.ValueType, c.Issuer));
                }
            }

            // The identity uses the "Cookies" authentication type, with the default name and role
            // claim types that the evaluator copies into the principal it returns.
            var userCi = new ClaimsIdentity("Cookies");

            userCi.AddClaims(claims);

            var id = new ClaimsPrincipal(userCi);

            var result2 = await claimsEvaluator.EvaluateAsync(id, httpContext);
            id = result2;

            return id;
        }
    }
}
