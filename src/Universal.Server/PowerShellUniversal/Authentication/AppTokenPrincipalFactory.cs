/*
 * Turns a raw app token string into a ClaimsPrincipal, or returns null when it cannot authenticate
 * it. The string must pass JWT validation with parameters from JwtTokenValidationParametersFactory
 * and also the app token service's own IsValid check. The matched token's permissions are then
 * added to the principal, and claims are optionally re-evaluated.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace PowerShellUniversal.Authentication
{
    public class AppTokenPrincipalFactory
    {
        private readonly IConfiguration _configuration;
        private readonly UniversalAutomation.Common.Interfaces.IAppTokenService _appTokenService;
        private readonly IClaimsEvaluator _claimsEvaluator;
        private readonly ILogger<AppTokenPrincipalFactory> _logger;

        public AppTokenPrincipalFactory(
            IConfiguration configuration,
            UniversalAutomation.Common.Interfaces.IAppTokenService appTokenService,
            IClaimsEvaluator claimsEvaluator,
            ILogger<AppTokenPrincipalFactory> logger)
        {
            _configuration = configuration;
            _appTokenService = appTokenService;
            _claimsEvaluator = claimsEvaluator;
            _logger = logger;
        }

        public async Task<ClaimsPrincipal> CreatePrincipalAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.LogDebug("Cannot authenticate an empty app token.");
                return null;
            }

            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var tokenValidationParameters = JwtTokenValidationParametersFactory.Create(_configuration, false);
                // ValidateToken throws on a bad signature, expiry or malformed input, and the
                // catch blocks below turn that into null; a valid JWT still has to be recognised
                // by the app token service.
                var principal = tokenHandler.ValidateToken(token, tokenValidationParameters, out var validatedToken);

                if (!_appTokenService.IsValid(token, out var appToken))
                {
                    _logger.LogDebug("App token failed validation.");
                    return null;
                }

                // Permissions are taken from the app token record that IsValid matched.
                principal = principal.AddPermissions(appToken.Permissions);

                // This is an exact, case-sensitive match, so only the value "true" turns
                // evaluation on and "True" leaves it off; evaluation runs without an HttpContext.
                if (_configuration["Jwt:EvaluateClaims"] == "true")
                    principal = await _claimsEvaluator.EvaluateAsync(principal, null, false, null)
                        .ConfigureAwait(false);

                return principal;
            }
            catch (SecurityTokenException ex)
            {
                // Only token-validation and argument errors map to null; any other exception
                // propagates to the caller.
                _logger.LogDebug(ex, "App token JWT validation failed.");
                return null;
            }
            catch (ArgumentException ex)
            {
                _logger.LogDebug(ex, "App token JWT validation failed due to an invalid token format.");
                return null;
            }
        }
    }
}
