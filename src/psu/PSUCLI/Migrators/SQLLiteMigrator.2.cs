/*
 * Moves a SQLite database to the newest migration, or to the migration whose id ends with the
 * requested version text after its last underscore.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.SQLite;

namespace PSUCLI.Migrators;

public class SQLLiteMigrator
{
    public static async Task Migrate(string targetVersion, string connectionString)
    {
        await using var db = new PsuDbContext(connectionString);
        var allMigrations = db.Database.GetMigrations().Select(m => m.Split('_').Last());

        if(targetVersion == "Latest")
        {
            // Always migrate to latest if -TargetVersion is Latest
            await db.Database.MigrateAsync();
        }
        else
        {
            // Matching is exact and case-sensitive against those suffixes; "5.0" is special-cased
            // to DataProtection, and anything unmatched throws before the database is touched.
            string? targetMigration = allMigrations.FirstOrDefault(m => m == targetVersion);
            if(targetVersion == "5.0") targetMigration = "DataProtection";

            if(targetMigration is null)
            {
                throw new Exception($"Migration {targetVersion} not found.");
            }

            var fullMigration = db.Database.GetMigrations().FirstOrDefault(m => m.EndsWith(targetMigration));
            // IMigrator targets this full id, so a version older than the database rolls
            // migrations back rather than forward.
            await db.GetInfrastructure().GetRequiredService<Microsoft.EntityFrameworkCore.Migrations.IMigrator>().MigrateAsync(fullMigration!);
        }
    }
}
