/*
 * Migrates the SQL database either to the latest migration or to the one whose ID ends in a
 * requested suffix. Targets other than "Latest" are checked against migration suffixes, then
 * mapped back to a full migration ID.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.SQL;

namespace PSUCLI.Migrators
{
    public static class SQLMigrator
    {
        public static async Task Migrate(string targetVersion, string connectionString)
        {
            using var ctx = PsuDbContext.CreateForMigration(connectionString);
            // Keeps only the text after the last underscore of each ID. For example, "A_B_C"
            // becomes "C". The query is evaluated lazily, at the lookup below.
            var migrations = ctx.Database.GetMigrations().Select(m => m.Split('_').Last());

            if (targetVersion == "Latest")
            {
                await ctx.Database.MigrateAsync();
            }
            else
            {
                var targetMigration = migrations.FirstOrDefault(m => m == targetVersion);

                // "5.0" always maps to the DataProtection migration, whatever the lookup found.
                if (targetVersion == "5.0")
                {
                    targetMigration = "DataProtection";
                }

                if (targetMigration == null)
                {
                    throw new Exception($"Migration {targetVersion} not found.");
                }

                // The first ID in GetMigrations order that ends with the suffix is used.
                var actualMigration = ctx.Database.GetMigrations().FirstOrDefault(m => m.EndsWith(targetMigration));

                // Passing a target lets the migrator revert later migrations as well as apply
                // earlier ones.
                await ctx.GetInfrastructure().GetRequiredService<Microsoft.EntityFrameworkCore.Migrations.IMigrator>()
                    .MigrateAsync(actualMigration);
            }
        }
    }
}
