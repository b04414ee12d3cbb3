/*
 * Moves the SQL context's schema to the newest migration, or up or down to the one whose id ends
 * in a requested release, matched on the text after each id's last underscore.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.SQL;

namespace PSUCLI.Migrators;

public static class SQLMigrator
{
    public static async Task Migrate(string targetVersion, string connectionString)
    {
        using var dbContext = PowerShellUniversal.SQL.PsuDbContext.CreateForMigration(connectionString);
        IEnumerable<string> migrations = dbContext.Database.GetMigrations().Select(m => m.Split('_').Last());
        if (targetVersion == "Latest")
        {
            await dbContext.Database.MigrateAsync();
        }
        else
        {
            // Only an exact suffix match counts, and a miss leaves null and ends in the exception
            // below unless the release is 5.0.
            string? targetMigration = migrations.FirstOrDefault(m => m == targetVersion);
            if (targetVersion == "5.0")
            {
                //old 5.0 migration name had no db version suffix
                targetMigration = "DataProtection";
            }
            if (targetMigration == null)
            {
                throw new Exception($"Migration {targetVersion} not found.");
            }
            // The full id is looked up again by suffix because the migrator needs the complete
            // name.
            string targetMigrationFullName = dbContext.Database.GetMigrations().FirstOrDefault(m => m.EndsWith(targetMigration))!;
            var migrator = dbContext.GetInfrastructure().GetRequiredService<IMigrator>();
            // Migrations after the target are reverted and missing ones up to it are applied.
            await migrator.MigrateAsync(targetMigrationFullName);
        }
    }
}
