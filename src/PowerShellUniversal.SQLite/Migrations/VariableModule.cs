/*
 * Adds a nullable, case-insensitive text column Module to the SQLite Variable table, and removes
 * it again on rollback.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class VariableModule : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable lets existing rows take NULL without a default; NOCASE makes SQLite treat
            // "Utils" and "utils" as equal in comparisons and sorting.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any module values stored in it.
            migrationBuilder.DropColumn(
                name: "Module",
                table: "Variable");
        }
    }
}
