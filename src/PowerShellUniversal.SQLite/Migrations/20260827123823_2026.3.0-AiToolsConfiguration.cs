/*
 * An Entity Framework Core migration for the SQLite store that adds four columns to the AiTools
 * table. Up adds them, and Down drops the same four so that a rollback restores the earlier
 * schema. The attributes tie the migration to PsuDbContext and to its ordered migration id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite.Migrations;
#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260827123823_2026.3.0-AiToolsConfiguration")]
    public partial class AiToolsConfiguration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get NULL; the NOCASE collation makes SQLite compare
            // values in this column without regard to ASCII case.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "AiTools",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // SQLite stores the bool as INTEGER; because the column is NOT NULL, the default of
            // false fills existing rows with 0.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "AiTools",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Like Module, this is nullable with NOCASE comparison.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "AiTools",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Same shape as SourceModule: nullable text compared with NOCASE.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "AiTools",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards any values it holds, so a rollback loses data written to
            // these columns.
            migrationBuilder.DropColumn(
                name: "Module",
                table: "AiTools");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "AiTools");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "AiTools");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "AiTools");
        }
    }
}
