/*
 * Service contract for app tokens. It looks tokens up by ID, by identity or all at once, grants
 * them for an identity or from a token model, revokes by ID, and validates a token, returning a
 * boolean wrapper.
 */
using System.ServiceModel;
using System.Threading.Tasks;
using PowerShellUniversal.Models;

namespace PowerShellUniversal.Clients;

[ServiceContract]
public interface IAppTokenClient
{
    ValueTask<AppToken> GetAsync(LongRequest id);
    ValueTask<IEnumerable<AppToken>> GetAllAsync();
    ValueTask<IEnumerable<AppToken>> GetByIdentityAsync(LongRequest identityId);
    ValueTask<AppToken> GrantByIdentityAsync(LongRequest identityId);
    ValueTask<AppToken> GrantAsync(AppToken token);
    ValueTask RevokeAsync(LongRequest id);
    ValueTask<AppToken> GrantUserAsync(AppToken token);
    ValueTask<BoolRequest> Validate(AppToken token);
}
