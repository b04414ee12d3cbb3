using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.Extensibility.Persistence;

/// <summary>
/// The migration chains have no first migration (the core tables' steps are not in the source), so
/// a database is made as the SQLite seed is made: the schema from the model, with every migration
/// recorded as applied. A database that already has its tables takes the migrations it lacks.
/// </summary>
public static class MigrationHistory
{
    public static async Task CreateOrMigrateAsync(this DatabaseFacade database, CancellationToken cancellationToken = default)
    {
        if (!await database.EnsureCreatedAsync(cancellationToken))
        {
            await database.MigrateAsync(cancellationToken);
            return;
        }

        var history = database.GetService<IHistoryRepository>();
        await database.ExecuteSqlRawAsync(history.GetCreateIfNotExistsScript(), cancellationToken);
        var version = typeof(DbContext).Assembly.GetName().Version!.ToString(3);
        foreach (var migration in database.GetMigrations())
            await database.ExecuteSqlRawAsync(history.GetInsertScript(new HistoryRow(migration, version)), cancellationToken);
    }

    public static void CreateOrMigrate(this DatabaseFacade database) => database.CreateOrMigrateAsync().GetAwaiter().GetResult();
}
