/*
 * Entity Framework Core migration for the SQLite store that adds two non-nullable integer columns,
 * Timeout and Type, to the PowerShellMiddlewares table, and removes them on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261029144726_2027.1.0-FeatureMiddleware")]
    public partial class FeatureMiddlewareMigration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 30 is written into every existing row, because a non-nullable column
            // added to a populated table needs a value.
            migrationBuilder.AddColumn<int>(
                name: "Timeout",
                table: "PowerShellMiddlewares",
                type: "INTEGER",
                nullable: false,
                defaultValue: 30);

            // Existing rows receive Type 0.
            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PowerShellMiddlewares",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up, so the stored values in both columns are discarded.
            migrationBuilder.DropColumn(
                name: "Timeout",
                table: "PowerShellMiddlewares");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "PowerShellMiddlewares");
        }
    }
}
