/*
 * Exposes identity records through permission-tagged async methods. Create and update go through
 * the identity service, while delete and every read go straight to the database's Identity table.
 * Every method except delete awaits an already completed task and then does its work
 * synchronously, so the returned ValueTask only wraps a synchronous result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// Provides the in-process implementation of <see cref="IIdentityClient"/>.
/// </summary>
[Service(typeof(IIdentityClient), lifetime: ServiceLifetime.Transient, overwrite: true)]
public class IdentityClient : IIdentityClient
{
    private readonly IDatabase _database;
    private readonly IIdentityService _identityService;

    /// <summary>
    /// Initializes a new in-process identity client.
    /// </summary>
    /// <param name="database">The active management database.</param>
    /// <param name="identityService">The identity service.</param>
    public IdentityClient(IDatabase database, IIdentityService identityService)
    {
        _database = database;
        _identityService = identityService;
    }

    /// <summary>
    /// Each method carries a Permission attribute naming the security.identities area and one
    /// action: create, update, delete or read.
    /// </summary>
    [Permission("security.identities", "create")]
    public async ValueTask<Identity> CreateAsync(Identity identity)
    {
        // Awaiting a completed task only satisfies the async signature; execution continues
        // synchronously on the caller's thread.
        await Task.CompletedTask;
        return _identityService.CreateIdentity(identity);
    }

    [Permission("security.identities", "update")]
    public async ValueTask UpdateAsync(Identity identity)
    {
        await Task.CompletedTask;
        _identityService.UpdateIdentity(identity);
    }

    [Permission("security.identities", "delete")]
    public async ValueTask DeleteAsync(Identity identity)
    {
        // Deletion bypasses the identity service and removes the record directly through the
        // table.
        await _database.GetTable<Identity>().DeleteAsync(identity);
    }

    [Permission("security.identities", "read")]
    public async ValueTask<Identity?> GetAsync(StringRequest name)
    {
        await Task.CompletedTask;
        // The nullable return type allows for no identity matching the given name.
        return _database.GetTable<Identity>().GetByName(name.Value);
    }

    [Permission("security.identities", "read")]
    public async ValueTask<IEnumerable<Identity>> GetAllAsync()
    {
        await Task.CompletedTask;
        // ToList loads every identity into a list before returning.
        return _database.GetTable<Identity>().ToList();
    }

    [Permission("security.identities", "read")]
    public async ValueTask<Identity?> GetByIdAsync(LongRequest id)
    {
        await Task.CompletedTask;
        // FirstOrDefault yields null when no identity has this Id.
        return _database.GetTable<Identity>().Where(m => m.Id == id.Value)
            .FirstOrDefault();
    }
}
