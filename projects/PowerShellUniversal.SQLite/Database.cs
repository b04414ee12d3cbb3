using System;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQLite;

/// <summary>
/// The SQLite database (DatabaseFeature.GetDatabase). Its tables work on the contexts of the
/// registered IEFContextFactory.
/// </summary>
public class Database : EFDatabase<PsuDbContext>
{
    /// <summary>
    /// Exclusive: SQLite takes one writer at a time, so the tables serialize their writes.
    /// </summary>
    public Database(IServiceProvider serviceProvider) : base(serviceProvider, true)
    {
        Logging = new DatabaseLogging<PsuDbContext>(serviceProvider);
    }

    public override IDatabaseLogging Logging { get; }
}
