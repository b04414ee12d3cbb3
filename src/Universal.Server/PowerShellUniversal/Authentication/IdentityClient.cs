/*
 * Exposes create, update, delete and read operations on identities. Each one is guarded by a
 * Permission attribute that names the security.identities resource and an action. Creation and
 * updates go through the identity service, while deletion and all reads work directly on the
 * database's Identity table. The class is registered as a transient IIdentityClient.
 */
using System.Linq;
using PowerShellUniversal.Services;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using Grpc.Core;
using host;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Authentication;

[Service(typeof(IIdentityClient), ServiceLifetime.Transient, true)]
public class IdentityClient : IIdentityClient
{
    private readonly IDatabase _database;
    private readonly IIdentityService _identityService;

    public IdentityClient(IDatabase database, IIdentityService identityService)
    {
        _database = database;
        _identityService = identityService;
    }

    [Permission("security.identities", "create")]
    public async ValueTask<Identity> CreateAsync(Identity identity)
    {
        // Runs synchronously. Awaiting a completed task only lets the synchronous service call fit
        // the async signature.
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
        await _database.GetTable<Identity>().DeleteAsync(identity);
    }

    [Permission("security.identities", "read")]
    public async ValueTask<Identity> GetAsync(StringRequest name)
    {
        await Task.CompletedTask;
        return _database.GetTable<Identity>().GetByName(name.Value);
    }

    [Permission("security.identities", "read")]
    public async ValueTask<IEnumerable<Identity>> GetAllAsync()
    {
        await Task.CompletedTask;
        // Materialises the whole table into a list before returning, so the caller gets a finished
        // collection.
        return _database.GetTable<Identity>().ToList();
    }

    [Permission("security.identities", "read")]
    public async ValueTask<Identity> GetByIdAsync(LongRequest id)
    {
        await Task.CompletedTask;
        // Returns the default value when no identity has the given Id.
        return _database.GetTable<Identity>().Where(m => m.Id == id.Value).FirstOrDefault();
    }
}
