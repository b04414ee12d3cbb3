/*
 * Decides whether an HTTP request may proceed and returns an AuthResult describing who made it. If
 * the ambient user is not authenticated, it tries a chain of schemes (PSU integrated, JWT,
 * cookies, basic, an SSO or Windows challenge, then certificate), and on failure sets 401 or 403
 * on the response. Role checks pass when the principal holds any one listed role; a null list
 * skips them. On success the identity name is matched against stored identities, and an unknown
 * name is inserted and raises a new-login event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Utilities;
using UniversalAutomation;

namespace PowerShellUniversal.Authentication
{
	public class UniversalAuthorizationService : IUniversalAuthorizationService
	{
		private readonly ILogger _logger;

		public UniversalAuthorizationService(ILogger<UniversalAuthorizationService> logger)
		{
			_logger = logger;
		}

		public async Task<AuthResult> AuthorizedAsync(HttpContext context, IEnumerable<string> roles, bool supportChallenge = false)
		{
			var authenticationService = context.RequestServices.GetRequiredService<IAuthenticationService>();
			var jobService = context.RequestServices.GetRequiredService<IJobService>();
			var database = context.RequestServices.GetRequiredService<IDatabase>();
			// Starting from a failed result means the JWT step runs whenever the integrated step
			// is skipped or fails.
			var authResult = AuthenticateResult.Fail("Not authenticated");
			var identityName = string.Empty;
			var result = new AuthResult();
			// A null roles list disables the role check, but an empty list fails it in both
			// branches: All on an empty list is true, and Any is false, so either way the response
			// is 403.
			var rolesList = roles?.ToList();

			// A null Identity makes this comparison false, so such a request takes the
			// already-authenticated branch.
			if (context.User.Identity?.IsAuthenticated == false)
			{
				// Only enabled methods count; each flag is a separate query on the authentication
				// method table.
				var openIdConnectEnabled = database.GetTable<AuthenticationMethod>()
					.Where(m => m.Type == AuthenticationMethodType.OpenIDConnect && m.Disabled == false)
					.Exists();
				var wsFedEnabled = database.GetTable<AuthenticationMethod>()
					.Where(m => m.Type == AuthenticationMethodType.WSFederation && m.Disabled == false)
					.Exists();
				var saml2Enabled = database.GetTable<AuthenticationMethod>()
					.Where(m => m.Type == AuthenticationMethodType.Saml2 && m.Disabled == false)
					.Exists();
				var negotiate = database.GetTable<AuthenticationMethod>()
					.Where(m => m.Type == AuthenticationMethodType.Windows && m.Disabled == false)
					.Exists();
				var certificate = database.GetTable<AuthenticationMethod>()
					.Where(m => m.Type == AuthenticationMethodType.Certificate && m.Disabled == false)
					.Exists();
				// Both header tests are case-insensitive substring matches over every
				// Authorization value, so one value such as "PSU bearer" sets both flags.
				var jwtIncluded = context.Request.Headers.ContainsKey("Authorization") && context.Request.Headers["Authorization"]
					.Any(m => m?.ToLower().Contains("bearer") == true);
				var integrated = context.Request.Headers.ContainsKey("Authorization") && context.Request.Headers["Authorization"].Any(m => m?.ToLower().Contains("psu") == true);

				if (integrated)
				{
					_logger.LogDebug("Authenticating with Integrated");
					var psAuthenticateResult = await authenticationService.AuthenticateAsync(context, "PSU");
					authResult = psAuthenticateResult;

					if (authResult.Succeeded)
					{
						identityName = authResult.Principal.Identity?.Name;
						result.ClaimsPrincipal = authResult.Principal;
					}
				}

				if (!authResult.Succeeded)
				{
					_logger.LogDebug("Authenticating with JWT");
					// Runs after a failed integrated attempt as well as when none was made.
					var jwtAuthenticateResult = await authenticationService.AuthenticateAsync(context, JwtBearerDefaults.AuthenticationScheme);
					authResult = jwtAuthenticateResult;

					if (authResult.Succeeded)
					{
						identityName = authResult.Principal.Identity?.Name;
						result.ClaimsPrincipal = authResult.Principal;
					}
					else if (authResult.Failure != null)
					{
						_logger.LogDebug(authResult.Failure, "JWT Authentication Failure");
					}
				}

				if (!authResult.Succeeded)
				{
					_logger.LogDebug("Authenticating with Cookie");
					// The principal from cookies or certificate is not stored here; the shared
					// assignment after the 401 check covers it.
					var cookieAuthenticateResult = await authenticationService.AuthenticateAsync(context, "Cookies");
					authResult = cookieAuthenticateResult;

					if (authResult.Succeeded)
					{
						identityName = authResult.Principal.Identity?.Name;
					}
				}

				if (!authResult.Succeeded)
				{
					_logger.LogDebug("Authenticating with Basic");
					var basicAuthenticateResult = await authenticationService.AuthenticateAsync(context, "Basic");
					authResult = basicAuthenticateResult;

					if (authResult.Succeeded)
					{
						identityName = authResult.Principal.Identity?.Name;
						result.ClaimsPrincipal = authResult.Principal;
					}
				}

				// If we do not use challenge pages for SSO and this is the primary request,
				// redirect now. This is in place primarily for Negotiate / Windows pass through
				if (!authResult.Succeeded && supportChallenge && ((openIdConnectEnabled || wsFedEnabled || saml2Enabled || negotiate)) && jwtIncluded == false && integrated == false)
				{
					// Check for Negotiate support
					if (negotiate)
					{
						// IIS hosting takes the "Windows" scheme, other hosts "Negotiate"; either
						// way the method returns with Challenge set and Success false, skipping
						// certificate and identity handling.
						if (IISUtils.RunningInIis())
						{
							await context.ChallengeAsync("Windows");
						}
						else
						{
							await context.ChallengeAsync("Negotiate");
						}

						return new AuthResult() { Challenge = true };
					}
					else
					{
						// OpenID Connect, WS-Federation and SAML2 use the default challenge
						// scheme.
						await context.ChallengeAsync();
						return new AuthResult() { Challenge = true };
					}
				}

				// Certificates are tried only after the challenge step, so a request that triggers
				// a challenge never reaches this.
				if (authResult.Succeeded == false && certificate)
				{
					_logger.LogDebug("Authenticating with Certificate");
					var certificateAuthenticateResult = await authenticationService.AuthenticateAsync(context, "Certificate");
					authResult = certificateAuthenticateResult;

					if (authResult.Succeeded)
					{
						identityName = authResult.Principal.Identity?.Name;
					}
				}

				if (!authResult.Succeeded)
				{
					_logger.LogInformation("Authentication failed. Returning 401.");
					context.Response.StatusCode = StatusCodes.Status401Unauthorized;
					// A default AuthResult reports failure; the status code on the response
					// carries the reason.
					return new AuthResult();
				}

				result.ClaimsPrincipal = authResult.Principal;
				result.AuthenticationScheme = authResult.Ticket?.AuthenticationScheme;

				if (result.AuthenticationScheme == "Bearer")
				{
					result.BearerToken = GetBearerToken(context);
				}

				// The check fails only if the principal is in none of the roles, e.g. roles Admin
				// and Reader with a principal in Reader passes.
				if (rolesList != null && rolesList.All(m => authResult.Principal?.IsInRole(m) != true))
				{
					_logger.LogInformation("Principal is not part of role: " + string.Join(',', rolesList) + ". Returning 403.");
					context.Response.StatusCode = StatusCodes.Status403Forbidden;
					return new AuthResult();
				}
			}
			else
			{
				identityName = context.User.Identity?.Name;

				if (rolesList != null && rolesList.Any(m => context.User.IsInRole(m)) == false)
				{
					_logger.LogInformation("Principal is not part of role: " + string.Join(',', rolesList) + ". Returning 403.");
					context.Response.StatusCode = StatusCodes.Status403Forbidden;
					return new AuthResult();
				}

				result.ClaimsPrincipal = context.User;
				result.AuthenticationScheme = context.User.Identity?.AuthenticationType;

				if (result.AuthenticationScheme == "Bearer")
				{
					// Re-running the JWT handler yields that handler's principal and lets the raw
					// token be read from the headers.
					var jwtAuthenticateResult = await authenticationService.AuthenticateAsync(context, JwtBearerDefaults.AuthenticationScheme);

					if (jwtAuthenticateResult.Succeeded)
					{
						result.ClaimsPrincipal = jwtAuthenticateResult.Principal;
						result.BearerToken = GetBearerToken(context);
					}
				}
			}

			result.Success = true;
			// All identities are loaded and compared case-insensitively by name; identityName may
			// be null if the principal has no name.
			result.Identity = database.Identities.ToList()
				.FirstOrDefault(m => m.Name.EqualsIgnoreCase(identityName));

			if (result.Identity == null)
			{
				// An unknown name gets a new record marked with the LDAP source, saved before the
				// new-login event is raised.
				result.Identity = new Identity()
				{
					Name = identityName,
					Source = IdentitySource.LDAP
				};

				await database.Identities.InsertAsync(result.Identity);
				jobService.TriggerEvent(EventType.NewUserLogin, result.Identity, "User", false);
			}

			_logger.LogDebug("Successful authentication.");
			return result;
		}

		private static string GetBearerToken(HttpContext context)
		{
			// The custom header wins and needs an exact "Bearer " prefix, while the standard
			// Authorization header matches the prefix case-insensitively, e.g. "bearer abc " gives
			// "abc".
			var customHeader = context.Request.Headers["X-PSU-Authorization"].FirstOrDefault();
			if (customHeader?.StartsWith("Bearer ") == true)
			{
				return customHeader["Bearer ".Length..].Trim();
			}

			var authorization = context.Request.Headers.Authorization.FirstOrDefault();
			if (authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
			{
				return authorization["Bearer ".Length..].Trim();
			}

			// Null when neither header carries a bearer value, so BearerToken stays unset.
			return null;
		}
	}
}
