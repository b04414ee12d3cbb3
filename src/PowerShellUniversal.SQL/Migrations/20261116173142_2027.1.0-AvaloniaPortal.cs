/*
 * Adds columns to the PortalPages and PortalComponents tables when the migration is applied, and
 * removes them when it is rolled back. Up adds five columns to PortalPages and three to
 * PortalComponents, and Down drops exactly those eight by the same names, so the two methods must
 * be changed together when a column is added or renamed. Every string column is a nullable SQL
 * Server nvarchar(max).
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PsuDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261116173142_2027.1.0-AvaloniaPortal")]
    public partial class AddAvaloniaPortalColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in PortalPages need no value here and read back as null
            // after the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "PowerShellContent",
                table: "PortalPages",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PowerShellPath",
                table: "PortalPages",
                type: "nvarchar(max)",
                nullable: true);

            // Type is NOT NULL, so existing rows need the default of 0; without it they would have
            // no value for a column that forbids null.
            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PortalPages",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "XamlContent",
                table: "PortalPages",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "XamlPath",
                table: "PortalPages",
                type: "nvarchar(max)",
                nullable: true);

            // This follows the same rule as PortalPages.Type, so existing components also get 0.
            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PortalComponents",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "XamlContent",
                table: "PortalComponents",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "XamlPath",
                table: "PortalComponents",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever the pages stored in it, so a rollback loses that
            // content.
            migrationBuilder.DropColumn(
                name: "PowerShellContent",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "PowerShellPath",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "XamlContent",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "XamlPath",
                table: "PortalPages");

            // Only the three columns that Up added to PortalComponents are removed, and the
            // table's other columns stay as they were.
            migrationBuilder.DropColumn(
                name: "Type",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "XamlContent",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "XamlPath",
                table: "PortalComponents");
        }
    }
}
