/*
 * Declares an Entity Framework Core migration for PsuDbContext, whose Migration identifier sets
 * its order among applied migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260421200812_2026.2.0-AddMigrationVersion")]
    public partial class AddMigrationVersion : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a parameterless constructor.
        /// </summary>
        public AddMigrationVersion()
        {
        }
    }
}
