/*
 * Adds a nullable, case-insensitive text column named ConfigurationPersistence to SystemSettings
 * and drops it again on rollback. The attributes bind the migration to PsuDbContext and supply the
 * ID that EF Core uses to order and record it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261119180119_2027.1.0-ConfigurationPersistenceMode")]
    public partial class AddConfigurationPersistenceMode : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default. NOCASE makes SQLite compare values
            // without regard to ASCII letter case.
            migrationBuilder.AddColumn<string>(
                name: "ConfigurationPersistence",
                table: "SystemSettings",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values that were stored in it.
            migrationBuilder.DropColumn(
                name: "ConfigurationPersistence",
                table: "SystemSettings");
        }
    }
}
