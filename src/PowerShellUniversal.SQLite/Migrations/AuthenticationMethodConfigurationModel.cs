/*
 * Extends the SQLite schema of the AuthenticationMethods table with four columns, three nullable
 * text columns and one required flag. EF Core runs Up when migrating forward and Down when rolling
 * back, ordering migrations by the timestamp prefix of the migration id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260429162133_2026.2.0-AuthenticationMethodConfigurationModel")]
    public partial class AuthenticationMethodConfigurationModel : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The text columns are nullable, so existing rows simply get NULL. The NOCASE
            // collation makes SQLite compare their values case-insensitively.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "AuthenticationMethods",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The column is non-nullable, so existing rows need the false default. SQLite stores
            // the bool as INTEGER 0 or 1.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "AuthenticationMethods",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "AuthenticationMethods",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "AuthenticationMethods",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <summary>
        /// Reverses Up by dropping the same four columns, so any values stored in them are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Module",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "AuthenticationMethods");
        }
    }
}
