/*
 * Migrates the PowerShell Universal PostgreSQL database either to the latest migration or to a
 * named target. Targets are matched against the part of each migration ID after its last
 * underscore, so an ID such as "X_DataProtection" is matched by "DataProtection".
 */
namespace PSUCLI.Migrators;

using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.PostgreSQL;
using System.Threading.Tasks;

public class PostgresMigrator
{
    public static async Task Migrate(string targetVersion, string connectionString)
    {
        using var dbContext = PsuDbContext.Create(connectionString, null);
        var migrations = dbContext.Database.GetMigrations().Select(m => m.Split('_').Last());

        if (targetVersion == "Latest")
        {
            await dbContext.Database.MigrateAsync();
            return;
        }

        // The match is exact and case-sensitive against the suffixes.
        var targetMigration = migrations.FirstOrDefault(m => m == targetVersion);

        // "5.0" overrides the lookup, so it succeeds even though no suffix equals "5.0".
        if (targetVersion == "5.0")
        {
            // Version 5.0 corresponds to the DataProtection migration.
            targetMigration = "DataProtection";
        }

        if (targetMigration == null)
        {
            throw new Exception($"Migration {targetVersion} not found.");
        }

        // Maps the suffix back to a full migration ID; if several IDs end with it, the first one
        // wins.
        var specificMigration = dbContext.Database.GetMigrations().FirstOrDefault(m => m.EndsWith(targetMigration));

        var migrator = dbContext.GetInfrastructure().GetRequiredService<IMigrator>();

        // Moves the database to the named migration, applying or reverting migrations as needed.
        migrator.Migrate(specificMigration);
    }
}
