/*
 * Exposes user sessions as a read-only model: create, update and delete always throw
 * NotSupportedException, while Get looks up one session by id and GetAll returns every stored
 * session, ordered by most recent ConnectedTime first. The permission attributes still name a
 * separate action for each operation.
 */
using PowerShellUniversal.Platform;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PowerShellUniversal.Configuration;

[Service(typeof(IModelService<UserSession>), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped, true)]
public class UserSessionService : IModelService<UserSession>
{
    private readonly IDatabase _database;

    public UserSessionService(IDatabase database)
    {
        _database = database;
    }

    [Permission("platform.usersessions", "create")]
    public Task<UserSession> CreateAsync(ModelOperationContext<UserSession> context)
    {
        throw new System.NotSupportedException("User sessions cannot be created.");
    }

    [Permission("platform.usersessions", "delete")]

    public Task DeleteAsync(ModelOperationContext<UserSession> context)
    {
        throw new System.NotSupportedException("User sessions cannot be deleted.");
    }

    [Permission("platform.usersessions", "update")]

    public Task<UserSession> UpdateAsync(ModelOperationContext<UserSession> context)
    {
        throw new System.NotSupportedException("User sessions cannot be updated.");
    }

    [Permission("platform.usersessions", "read")]
    public async Task<UserSession> Get(LongRequest id)
    {
        // The LongRequest is passed straight to the table lookup.
        return await _database.UserSessions.GetAsync(id);
    }

    [Permission("platform.usersessions", "read")]
    public async Task<IEnumerable<UserSession>> GetAll()
    {
        // No filtering is applied here, unlike the request-based GetAll of the gRPC service.
        return (await _database.UserSessions.GetAsync()).OrderByDescending(session => session.ConnectedTime);
    }
}
