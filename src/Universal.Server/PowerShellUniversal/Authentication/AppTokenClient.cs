/*
 * Exposes app token management through authorized methods for reading, granting, revoking and
 * validating tokens. Reads go straight to the AppToken table, and each result passes through
 * AppTokenSecurity.MetadataOnly before it is returned. The three grant paths each resolve a target
 * identity and a role set, then check AppTokenSecurity.CanGrant against the caller's principal,
 * resolved identity and integrated-request roles. They then have the JWT generator mint a token
 * and the app token service store it. Each grant keeps the generated token string aside before
 * storing and puts it on the returned object. Revocation and validation hand off to the app token
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Invio.Extensions.Authentication.JwtBearer;
using UniversalAutomation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using UniversalAutomation.Common.Interfaces;
using System.IdentityModel.Tokens.Jwt;
using System.Collections.Concurrent;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;

namespace PowerShellUniversal.Authentication
{
    /// <summary>
    /// Registered as a transient implementation of IAppTokenClient, so each resolution gets a new
    /// instance.
    /// </summary>
    [Service(typeof(IAppTokenClient), ServiceLifetime.Transient, true)]
    public class AppTokenClient : IAppTokenClient
    {
        private readonly IAppTokenService _appTokenService;
        private readonly IDatabase _database;
        private readonly IJwtGenerator _jwtGenerator;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IClaimsEvaluator _claimsEvaluator;
        private readonly IIdentityService _identityService;
        private readonly IIntegratedRequestContextAccessor _integratedRequestContextAccessor;

        public AppTokenClient(IAppTokenService appTokenService, IDatabase database, IJwtGenerator jwtGenerator, IHttpContextAccessor contextAccessor, IClaimsEvaluator claimsEvaluator, IIdentityService identityService, IIntegratedRequestContextAccessor integratedRequestContextAccessor)
        {
            _appTokenService = appTokenService;
            _database = database;
            _jwtGenerator = jwtGenerator;
            _contextAccessor = contextAccessor;
            _claimsEvaluator = claimsEvaluator;
            _identityService = identityService;
            _integratedRequestContextAccessor = integratedRequestContextAccessor;
        }


        [Authorize]
        [Permission("security.tokens", "read")]
        public async ValueTask<AppToken> GetAsync(LongRequest id)
        {
            // A missing id surfaces as an RPC NotFound status, whereas RevokeAsync reports the
            // same case as InvalidOperationException.
            var token = await _database.GetTable<AppToken>().GetAsync(id) ?? throw new RpcException(new Grpc.Core.Status(StatusCode.NotFound, "App token was not found."));
            return AppTokenSecurity.MetadataOnly(token);
        }

        [Authorize]
        [Permission("security.tokens", "read")]
        public async ValueTask<IEnumerable<AppToken>> GetAllAsync()
        {
            var tokens = await _database.GetTable<AppToken>().GetAsync();

            // ToArray materialises the projection, so MetadataOnly runs once per token here rather
            // than each time the caller enumerates.
            return tokens.Select(token => AppTokenSecurity.MetadataOnly(token)).ToArray();
        }

        [Authorize]
        [Permission("security.tokens", "read")]
        public async ValueTask<IEnumerable<AppToken>> GetByIdentityAsync(LongRequest identityId)
        {
            // Matches tokens by the id of their linked identity; an identity with no tokens yields
            // an empty array.
            var query = await _database.GetTable<AppToken>().WhereAsync(m => m.Identity.Id == identityId.Value);

            var result = query.ToEnumerable();

            return result.Select(token => AppTokenSecurity.MetadataOnly(token)).ToArray();
        }

        [Authorize]
        [Permission("security.tokens", "create")]
        public async ValueTask<AppToken> GrantByIdentityAsync(LongRequest identityId)
        {
            // Roles come from the stored identity, not from the request, so the new token carries
            // exactly the identity's current roles; a null role list is refused before the
            // permission check.
            var identity = await _database.GetTable<Identity>().GetAsync(identityId) ?? throw new InvalidOperationException("Identity is not available.");

            if (identity.Roles == null)
                throw new InvalidOperationException("Identity roles are not available.");

            var currentIdentity = await _identityService.GetIdentityAsync();
            var user = _contextAccessor.HttpContext?.User;
            // The grant goes ahead only if CanGrant accepts the target identity and its roles,
            // given the caller's principal, resolved identity and any roles from the integrated
            // request context (null when there is no current context).
            if (!AppTokenSecurity.CanGrant(user, currentIdentity, identity, identity.Roles, _integratedRequestContextAccessor.Current?.Roles))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            var appToken = _jwtGenerator.Generate(identity, identity.Roles.ToArray());

            // The generated string is kept aside before Add and written back after it, so the
            // returned object holds the token as generated whatever Add does to the instance.
            var tokenReturnedToCaller = appToken.Token;

            _appTokenService.Add(appToken);

            appToken.Token = tokenReturnedToCaller;


            return appToken;
        }

        [Authorize]
        [Permission("security.tokens", "create")]
        public async ValueTask<AppToken> GrantAsync(AppToken token)
        {
            
            await Task.CompletedTask;

            // Only the identity name and the role string are required from the request; an unknown
            // name is accepted and handled below.
            if (string.IsNullOrWhiteSpace(token.Identity?.Name))
                throw new InvalidOperationException("Identity is not available.");

            if (token.Role == null)
                throw new InvalidOperationException("Role is not available.");

            var identity = _database.GetTable<Identity>().GetByName(token.Identity.Name);

            // When no identity has that name, an unsaved one is built from the requested name and
            // System flag so that CanGrant can judge it before anything is persisted.
            var targetIdentity = identity ?? new Identity
                {
                    Name = token.Identity.Name,
                    System = token.Identity.System
                };

            var currentIdentity = await _identityService.GetIdentityAsync();
            var user = _contextAccessor.HttpContext?.User;
            // Role is a comma-separated list; for example "Administrator, Reader" becomes
            // ["Administrator", "Reader"] after trimming, and an empty segment stays as an empty
            // string.
            var requestedRoles = token.Role.Split(',', StringSplitOptions.TrimEntries);

            if (!AppTokenSecurity.CanGrant(user, currentIdentity, targetIdentity, requestedRoles, _integratedRequestContextAccessor.Current?.Roles))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            // The identity is created only after the permission check passes, so a denied request
            // leaves no new identity behind.
            if (identity is null)
            {
                identity = _identityService.CreateIdentity(targetIdentity);
            }

            token.Identity = identity;

            // Unlike the other grant paths, this one passes the raw Role string and the requested
            // Expiration to the generator.
            token.Token = _jwtGenerator.Generate(identity, token.Role, token.Expiration).Token;

            var tokenReturnedToCaller = token.Token;

            // If Add returns null, the request object itself supplies the response fields.
            var created = _appTokenService.Add(token) ?? token;

            // Builds a new object that carries the token string captured before Add, with every
            // other field copied from the created record.
            return new AppToken
            {
                Id = created.Id,
                Token = tokenReturnedToCaller,
                Identity = created.Identity,
                Revoked = created.Revoked,
                Role = created.Role,
                Created = created.Created,
                Expiration = created.Expiration,
                RevokedDate = created.RevokedDate,
                CreatedBy = created.CreatedBy,
                Description = created.Description,
                LastUsed = created.LastUsed,
                Permissions = created.Permissions
            };
        }

        [Authorize]
        [PermissionNone("Logic based on the user calling this method.")]
        public async ValueTask<AppToken> GrantUserAsync(AppToken expiration)
        {
            await Task.CompletedTask;

            if (_contextAccessor.HttpContext is null)
                throw new InvalidOperationException("HttpContext is not available.");

            // Roles are taken from the claims evaluator's view of the caller rather than from a
            // stored identity, so the token reflects the roles the caller holds at this moment.
            var currentUserPrincipal = await _claimsEvaluator.EvaluateAsync(_contextAccessor.HttpContext.User, _contextAccessor.HttpContext, false, null);

            if (currentUserPrincipal is null)
                throw new InvalidOperationException("Identity is not available.");

            var identity = await _identityService.GetIdentityAsync();

            if (identity is null)
                throw new InvalidOperationException("Identity is not available.");

            // Only ClaimTypes.Role claims count; other claims on the principal are not passed to
            // the generator.
            var roles = currentUserPrincipal.Claims.Where(m => m.Type == ClaimTypes.Role).Select(m => m.Value).ToArray();

            // The caller is both the granter and the target, and no integrated-request roles are
            // passed.
            if (!AppTokenSecurity.CanGrant(_contextAccessor.HttpContext.User, identity, identity, roles, null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            // Only Expiration is read from the request object; its other fields are ignored.
            var appToken = _jwtGenerator.Generate(identity, roles, expiration.Expiration);

            var tokenReturnedToCaller = appToken.Token;

            // Add stores a copy; its id goes back so the caller can revoke the token.
            appToken.Id = _appTokenService.Add(appToken)?.Id ?? 0;

            // Restores the token captured before Add, as in the other grant paths; a null result
            // from Add leaves Id at 0.
            appToken.Token = tokenReturnedToCaller;
            
            return appToken;

        }

        [Authorize]
        [Permission("security.tokens", "delete")]
        public async ValueTask RevokeAsync(LongRequest id)
        {
            // Looks up the stored record, so the service revokes the persisted token rather than a
            // caller-supplied one; an unknown id throws instead of being ignored.
            var token = await _database.GetTable<AppToken>().GetAsync(id);

            if (token is null)
                throw new InvalidOperationException("Token not found.");

            _appTokenService.Revoke(token);
        }

        [Authorize]
        [Permission("security.tokens", "read")]
        public async ValueTask<BoolRequest> Validate(AppToken token)
        {
            await Task.CompletedTask;

            // The raw token string must match a token the service considers valid; the optional
            // name and role in the request then narrow the check.
            var isValid = _appTokenService.IsValid(token.Token, out var matchedToken);

            if (!isValid)
                return false;

            // A null requested name skips the name comparison.
            if (token.Identity?.Name != null)
            {
                if (matchedToken.Identity?.Name != token.Identity?.Name)
                    return false;
            }

            if (token.Role != null)
            {
                // The role check is case-insensitive, so a requested "reader" matches a stored
                // "Reader"; if the matched identity has no role list, any requested role passes.
                if (matchedToken.Identity?.Roles != null && !matchedToken.Identity.Roles.Contains(token.Role, StringComparer.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

    }
}
