/*
 * Brings the SQLite context's database schema to the newest migration, or up or down to the one
 * whose id ends in a requested release, matched on the text after each id's last underscore.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.SQLite;

namespace PSUCLI.Migrators;

public class SQLLiteMigrator
{
    public static async Task Migrate(string targetVersion, string connectionString)
    {
        using var dbContext = new PsuDbContext(connectionString);
        // An id such as A_B_4.2 yields 4.2, and an id with no underscore yields itself.
        IEnumerable<string> migrations = dbContext.Database.GetMigrations().Select(m => m.Split('_').Last());
        if (targetVersion == "Latest")
        {
            await dbContext.Database.MigrateAsync();
        }
        else
        {
            string? targetMigration = migrations.FirstOrDefault(m => m == targetVersion);
            if (targetVersion == "5.0")
            {
                //old 5.0 migration name had no db version suffix
                targetMigration = "DataProtection";
            }
            if (targetMigration == null)
            {
                // Reached for any unknown release except 5.0, which always maps to DataProtection.
                throw new Exception($"Migration {targetVersion} not found.");
            }
            string targetMigrationFullName = dbContext.Database.GetMigrations().FirstOrDefault(m => m.EndsWith(targetMigration))!;
            var migrator = dbContext.GetInfrastructure().GetRequiredService<IMigrator>();
            // Applies or reverts migrations so that the named one ends as the last applied.
            await migrator.MigrateAsync(targetMigrationFullName);
        }
        
    }
}
