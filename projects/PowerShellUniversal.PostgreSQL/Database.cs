using System;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.PostgreSQL;

/// <summary>
/// The PostgreSQL database (DatabaseFeature.GetDatabase). Its tables work on the contexts of the
/// registered IEFContextFactory; PostgreSQL takes concurrent writers, so writes are not serialized.
/// </summary>
public class Database : EFDatabase<PsuDbContext>
{
    public Database(IServiceProvider serviceProvider) : base(serviceProvider, false)
    {
        Logging = new DatabaseLogging<PsuDbContext>(serviceProvider);
    }

    public override IDatabaseLogging Logging { get; }
}
