/*
 * Moves the SQLite schema between two Entity Framework Core model states. Up renames one Modules
 * column, adds columns to several existing tables (two of them computed from Scripts.FullPath),
 * and creates a new SystemSettings table. Down reverses each of these steps in roughly the
 * opposite order, so running Up and then Down returns to the earlier schema. Any data written to
 * the added columns or the new table is lost by Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal.SQLite;
using PowerShellUniversal.SQLite.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class Migration520 : Migration
    {
        /// <summary>
        /// Applied when the database moves forward. The rename runs first, and the added columns
        /// follow it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename keeps the values already stored in the column. Dropping the column and
            // adding a new one would discard them.
            migrationBuilder.RenameColumn(
                name: "ExtensionFeatures",
                table: "Modules",
                newName: "Dependencies");

            // Nullable additions need no default value, so existing rows simply read NULL. Text
            // columns here use NOCASE, which makes comparisons and lookups on them
            // case-insensitive for ASCII letters.
            migrationBuilder.AddColumn<int>(
                name: "ApiSecurityModel",
                table: "Settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DefaultRunOn",
                table: "Settings",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "FolderPath",
                table: "Scripts",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // This column is NOT NULL, so a default value is required to fill existing rows. Every
            // existing module starts with 0 (false) here and in Loaded.
            migrationBuilder.AddColumn<bool>(
                name: "Licensed",
                table: "Modules",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "Loaded",
                table: "Modules",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ComputerName",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "ReadPermission",
                table: "Job",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Resource",
                table: "Job",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Name",
                table: "GitSettings",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "GitBranch",
                table: "Computer",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "GitSettings",
                table: "Computer",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Existing Branding rows receive 0, the same way the boolean columns are filled.
            migrationBuilder.AddColumn<int>(
                name: "LoginPageTheme",
                table: "Branding",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // A generated column, so the database derives its value from FullPath rather than
            // storing written values. For example, FullPath "tools/a.ps1" yields
            // "automation.scripts.tools/a.ps1/read". If FullPath is NULL, SQLite's || operator
            // makes the result NULL.
            migrationBuilder.AddColumn<string>(
                name: "ReadPermission",
                table: "Scripts",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE",
                computedColumnSql: "'automation.scripts.' || [FullPath] || '/read'");

            // Same prefix as ReadPermission but without the "/read" suffix. For example,
            // "tools/a.ps1" becomes "automation.scripts.tools/a.ps1".
            migrationBuilder.AddColumn<string>(
                name: "Resource",
                table: "Scripts",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE",
                computedColumnSql: "'automation.scripts.' || [FullPath]");

            // The Autoincrement annotation makes SQLite emit AUTOINCREMENT for Id. As a result,
            // ids of deleted rows are not handed out again.
            migrationBuilder.CreateTable(
                name: "SystemSettings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    APIKey = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemSettings", x => x.Id);
                });
        }

        /// <summary>
        /// Applied when rolling back. Each step undoes one step of Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new table is removed before the column drops, and its stored APIKey values are
            // deleted with it.
            migrationBuilder.DropTable(
                name: "SystemSettings");

            // The two computed Scripts columns are dropped before FolderPath, while FullPath,
            // which they are derived from, stays in place.
            migrationBuilder.DropColumn(
                name: "ReadPermission",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "Resource",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "ApiSecurityModel",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "DefaultRunOn",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "FolderPath",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "Licensed",
                table: "Modules");

            migrationBuilder.DropColumn(
                name: "Loaded",
                table: "Modules");

            migrationBuilder.DropColumn(
                name: "ComputerName",
                table: "Licenses");

            migrationBuilder.DropColumn(
                name: "ReadPermission",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "Resource",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "Name",
                table: "GitSettings");

            migrationBuilder.DropColumn(
                name: "GitBranch",
                table: "Computer");

            migrationBuilder.DropColumn(
                name: "GitSettings",
                table: "Computer");

            migrationBuilder.DropColumn(
                name: "LoginPageTheme",
                table: "Branding");

            // The rename is undone last, mirroring its first position in Up. Values kept under
            // Dependencies return under the old column name.
            migrationBuilder.RenameColumn(
                name: "Dependencies",
                table: "Modules",
                newName: "ExtensionFeatures");
        }
    }
}
