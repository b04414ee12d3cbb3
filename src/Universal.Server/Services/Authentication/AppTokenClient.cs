/*
 * Serves app token requests from authorized callers. Lookups read the AppToken table directly,
 * while granting and revoking go through the token service. Granting by identity loads the
 * identity, has the JWT generator build a token from it and its roles, and then registers that
 * token. The class is registered with a transient lifetime.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using UniversalAutomation.Common.Interfaces;

namespace Universal.Server.Services.Authentication;

[Service(typeof(IAppTokenClient), ServiceLifetime.Transient, true)]
public class AppTokenClient : IAppTokenClient
{
    private IAppTokenService _tokenService;
    private readonly IDatabase _database;
    private readonly IJwtGenerator _jwtGenerator;

    public AppTokenClient(IAppTokenService appTokenService, IDatabase database, IJwtGenerator jwtGenerator)
    {
        _tokenService = appTokenService;
        _database = database;
        _jwtGenerator = jwtGenerator;
    }

    [Authorize]
    public async ValueTask<AppToken> GetAsync(LongRequest id)
    {
        var token = await _database.GetTable<AppToken>().GetAsync((long)id);
        return token;
    }

    [Authorize]
    public async ValueTask<IEnumerable<AppToken>> GetAllAsync()
    {
        var tokens = await _database.GetTable<AppToken>().GetAsync();
        return tokens;
    }

    [Authorize]
    public async ValueTask<IEnumerable<AppToken>> GetByIdentityAsync(LongRequest identityId)
    {
        // Matches tokens whose linked identity has the given id, and ToArray materializes the
        // result before it is returned.
        var tokens = await _database.GetTable<AppToken>().WhereAsync(m => m.Identity!.Id == identityId.Value);
        return tokens.ToArray();
    }

    [Authorize]
    public async ValueTask<AppToken> GrantByIdentityAsync(LongRequest identityId)
    {
        var identity = await _database.GetTable<Identity>().GetAsync((long)identityId);
        var appToken = _jwtGenerator.Generate(identity, identity.Roles.ToArray());
        _tokenService.Add(appToken);
        return appToken;
    }

    [Authorize]
    public async ValueTask<AppToken> GrantAsync(AppToken token)
    {
        // The completed-task await only lets the method be async; the caller's token is registered
        // as given, with no database read.
        await Task.CompletedTask;

        _tokenService.Add(token);
        return token;
    }

    [Authorize]
    public async ValueTask RevokeAsync(LongRequest id)
    {
        // The token is first loaded by id, so the service revokes the stored record rather than an
        // object the caller supplied.
        var token = await _database.GetTable<AppToken>().GetAsync((long)id);

        _tokenService.Revoke(token);
    }
}
