/*
 * Declares an Entity Framework Core migration that its attributes bind to PsuDbContext; EF Core
 * orders migrations by the identifier's leading timestamp.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261007124830_2027.1.0-DatabaseConfigurationMetadata")]
    public partial class DatabaseConfigurationMetadataMigration : Migration
    {
        /// <summary>
        /// The constructor does nothing, and EF Core needs a public parameterless constructor to
        /// create the migration.
        /// </summary>
        public DatabaseConfigurationMetadataMigration()
        {
        }
    }
}
