/*
 * Adds a nullable text column named Module, compared case-insensitively through SQLite's NOCASE
 * collation, to eleven tables, and lets Scripts.Name hold nulls. EF Core runs Up when the database
 * is migrated forward past this migration and Down when it is rolled back below it. Down drops
 * every added Module column and makes Scripts.Name required again, so the two methods must stay
 * mirror images for a round trip to leave the schema as it was.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class ModuleName : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Making the column nullable lets SQLite add it to tables that already hold rows
            // without a default value; existing rows read NULL for Module.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Triggers",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Each added column repeats the same definition, so equality checks and indexes on
            // Module ignore letter case in every table alike.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Terminals",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Tags",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Settings",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Only nullability changes here, while the TEXT type and NOCASE collation stay the
            // same. SQLite has no ALTER COLUMN, so EF Core's SQLite provider carries this out by
            // rebuilding the Scripts table and copying its rows.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Scripts",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldCollation: "NOCASE");

            // The order of these column additions does not matter, since each touches a different
            // table.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Schedules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Roles",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "PublishedFolders",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "PortalComponents",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "ExecutionEnvironments",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Keep this list in step with the drops in Down: a table added here but not dropped
            // there would keep its Module column after a rollback.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "EndpointDocumentation",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever Module values were stored in it, so a rollback
            // does not preserve them.
            migrationBuilder.DropColumn(
                name: "Module",
                table: "Triggers");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Terminals");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Roles");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "PublishedFolders");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Licenses");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "EndpointDocumentation");

            // This undoes the change to Scripts.Name made in Up. The old* arguments describe the
            // column as this migration left it: nullable TEXT with NOCASE collation.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Scripts",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                collation: "NOCASE",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                oldCollation: "NOCASE");
        }
    }
}
