/*
 * Checks a user name and password against Windows accounts, on either the local machine or a
 * domain, and on success returns the user's name, SID and group SIDs as claims. A login is
 * attempted only when an enabled native form authentication method exists in the database. That
 * method's Domain setting wins over any domain written into the user name. Failures, including
 * thrown exceptions, come back as an unsuccessful result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using UniversalAutomation;

namespace PowerShellUniversal.Windows
{
    /// <summary>
    /// Marked with a transient service lifetime for IWindowsAuthenticator.
    /// </summary>
    [Service(typeof(IWindowsAuthenticator), ServiceLifetime.Transient, false)]
    public class WindowsAuthenticator : IWindowsAuthenticator
    {
        private readonly IDatabase _database;
        private readonly ILogger<WindowsAuthenticator> _logger;
        
        public WindowsAuthenticator(IDatabase database, IIdentityService identityService, ILogger<WindowsAuthenticator> logger)
        {
            _database = database;
            _logger = logger;
        }

        public async Task<Security.AuthenticationResult> LoginAsync(string username, string password)
        {
            // Only the first enabled, native form method is read. With none, every login fails
            // before any Windows call.
            var authentication = await _database.GetTable<AuthenticationMethod>().FirstOrDefaultAsync(m => m.Type == AuthenticationMethodType.Form && !m.Disabled && m.Native);
            if (authentication == null)
                return new Security.AuthenticationResult { Success = false };

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new Security.AuthenticationResult { Success = false };
            
            var domain = authentication.Domain;

            // With no configured domain, "user@corp" splits into domain "corp" and user "user". A
            // name with more than one '@', like "a@b@c", is left whole.
            if (domain == null && username.Contains('@'))
            {
                var split = username.Split('@');
                if (split.Length == 2)
                {
                    domain = split[1];
                    username = split[0];
                }
            }
            
            if (domain == null && username.Contains('\\'))
            {
                var split = username.Split('\\');
                if (split.Length == 2)
                {
                    domain = split[0];
                    username = split[1];
                }
            }
            
            // An empty configured Domain is not null, so it skips the parsing above and lands
            // here, falling back to the current user's domain.
            if (string.IsNullOrEmpty(domain))
            {
                domain = Environment.UserDomainName;
            }

            try 
            {
                // A domain equal to this machine's name, ignoring case, selects the local account
                // store; any other value is treated as a domain.
                using var principalContext = new PrincipalContext(domain.EqualsIgnoreCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain, domain, username, password);
                // An empty password is rejected before ValidateCredentials is ever called.
                if (string.IsNullOrEmpty(password) || !principalContext.ValidateCredentials(username, password))
                {
                    return new Security.AuthenticationResult { Success = false };
                }

                // The lookup uses the stripped user name, so a domain prefix or '@' suffix is not
                // part of the SAM account name searched.
                using var user = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, username);
                
                var claims = new List<Security.Claim>();
                
                if (user != null)
                {
                     claims.Add(new Security.Claim 
                    {
                        Type = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name",
                        Value = user.SamAccountName,
                        ValueType = "http://www.w3.org/2001/XMLSchema#string",
                        Issuer = "Windows"
                    });
                    claims.Add(new Security.Claim 
                    {
                        Type = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
                        Value = user.SamAccountName,
                        ValueType = "http://www.w3.org/2001/XMLSchema#string",
                        Issuer = "Windows"
                    });
                     claims.Add(new Security.Claim 
                    {
                        Type = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid",
                        Value = user.Sid.ToString(),
                        ValueType = "http://www.w3.org/2001/XMLSchema#string",
                        Issuer = "Windows"
                    });
                    // A failure while reading groups is logged and the login still succeeds, just
                    // without group SID claims.
                    try
                    {
                        using var groups = user.GetAuthorizationGroups();
                        foreach (var group in groups)
                        {
                             claims.Add(new Security.Claim 
                            {
                                Type = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid",
                                Value = group.Sid.ToString(),
                                ValueType = "http://www.w3.org/2001/XMLSchema#string",
                                Issuer = "Windows"
                            });
                        }
                    }
                    catch(Exception ex)
                    {
                        _logger.LogError(ex, "Error getting groups for user {Username}", username);
                    }
                }

                // Valid credentials with no matching user object still give Success false, with an
                // empty claim list and a null UserName.
                return new Security.AuthenticationResult
                {
                    Success = user != null,
                    UserName = user?.SamAccountName!,
                    Claims = claims
                };
            }
            catch(Exception ex)
            {
                // Any exception from creating the context, validating or looking up the user ends
                // up here as a plain failure.
                _logger.LogError(ex, "Error authenticating user {Username}", username);
                return new Security.AuthenticationResult { Success = false };
            }
        }
    }
}
