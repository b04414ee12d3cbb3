/*
 * Adds eight columns for EF Core to apply to the SQLite database, and removes them again when the
 * migration is reverted. Up adds five columns to PortalPages and three to PortalComponents. Down
 * drops exactly those eight, so the two methods stay symmetric. Every added text column is
 * nullable with NOCASE collation. Each table's Type column is a non-null integer that defaults to
 * 0.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261116173146_2027.1.0-AvaloniaPortal")]
    public partial class AvaloniaPortalMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Text columns are nullable, so rows that already exist need no value and read as
            // null. NOCASE makes SQLite compare and sort these values without regard to ASCII
            // letter case.
            migrationBuilder.AddColumn<string>(
                name: "PowerShellContent",
                table: "PortalPages",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "PowerShellPath",
                table: "PortalPages",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // A non-null column added to a table that already has rows needs a default. With it,
            // every existing page gets Type 0 until it is updated.
            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PortalPages",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "XamlContent",
                table: "PortalPages",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "XamlPath",
                table: "PortalPages",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // This is the same non-null rule as for PortalPages, so existing components also start
            // with Type 0.
            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PortalComponents",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "XamlContent",
                table: "PortalComponents",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "XamlPath",
                table: "PortalComponents",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards any content or paths stored in these columns. Each drop names the
            // same table as the column it undoes.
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

            // These three drops undo the PortalComponents additions, so the table returns to its
            // earlier shape.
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
