using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// The server's one branding record (login page, app bar, colours), kept in the database and
/// gated by the settings.branding permissions. The Resources:Branding setting creates it at start;
/// the console's settings page changes it through IBrandingMutationService.
/// </summary>
[Service(typeof(IModelService<Branding>), ServiceLifetime.Transient, true)]
[Service(typeof(IBrandingMutationService), ServiceLifetime.Transient)]
public class BrandingService : IModelService<Branding>, IBrandingMutationService
{
    /// <summary>
    /// One lock for every instance, so a prepared update sees the record it replaces.
    /// </summary>
    private static readonly SemaphoreSlim MutationLock = new(1, 1);
    private readonly IDatabase _database;

    public BrandingService(IDatabase database)
    {
        _database = database;
    }

    [Permission("settings.branding", "create")]
    public async Task<Branding> CreateAsync(ModelOperationContext<Branding> context) => await _database.InsertAsync(context.Item);

    [Permission("settings.branding", "delete")]
    public async Task DeleteAsync(ModelOperationContext<Branding> context) => await _database.DeleteAsync(context.Item);

    [Permission("settings.branding", "update")]
    public async Task<Branding> UpdateAsync(ModelOperationContext<Branding> context)
    {
        await _database.UpdateAsync(context.Item);
        return context.Item;
    }

    [Permission("settings.branding", "read")]
    public async Task<Branding> Get(LongRequest id) => await _database.GetTable<Branding>().GetAsync((long)id);

    [Permission("settings.branding", "read")]
    public async Task<IEnumerable<Branding>> GetAll() => await _database.GetTable<Branding>().GetAsync();

    /// <summary>
    /// Hands the stored branding (a new one when none is stored) to prepareAsync and stores what it
    /// returns in its place.
    /// </summary>
    public async Task<Branding> UpdateAsync(Func<Branding, CancellationToken, Task<Branding>> prepareAsync, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prepareAsync);
        await MutationLock.WaitAsync(cancellationToken);
        try
        {
            var current = _database.Get<Branding>().FirstOrDefault();
            var updated = await prepareAsync(current ?? new Branding(), cancellationToken);
            ArgumentNullException.ThrowIfNull(updated);
            cancellationToken.ThrowIfCancellationRequested();
            if (current == null)
            {
                return await _database.InsertAsync(updated);
            }

            updated.Id = current.Id;
            await _database.UpdateAsync(updated);
            return updated;
        }
        finally
        {
            MutationLock.Release();
        }
    }
}
