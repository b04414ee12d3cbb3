using System;
using System.Threading;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions;

/// <summary>
/// Identity creation under one lock per server process, so that two sign-ins of a new user
/// (or a create racing a rename) do not insert the same name twice.
/// </summary>
public static class IdentityDatabaseExtensions
{
    private static readonly SemaphoreSlim IdentityCreationLock = new(1, 1);

    /// <summary>
    /// Held until the returned value is disposed.
    /// </summary>
    public static IDisposable AcquireIdentityCreationLock(this IDatabase database)
    {
        IdentityCreationLock.Wait();
        return new Release();
    }

    /// <summary>
    /// The stored identity of that name (any case), or the given one inserted; created says which.
    /// </summary>
    public static (Identity identity, bool created) GetOrCreateIdentity(this IDatabase database, Identity identity)
    {
        using (database.AcquireIdentityCreationLock())
        {
            var table = database.GetTable<Identity>();
            var existing = table.GetByName(identity.Name);
            return existing != null ? (existing, false) : (table.Insert(identity), true);
        }
    }

    private sealed class Release : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                IdentityCreationLock.Release();
            }
        }
    }
}
