/*
 * Extends the AuthenticationMethods table with four columns in Up and removes the same four in
 * Down, so applying and then reverting this migration restores the earlier table shape. Three
 * columns are nullable text, and one is a non-null boolean.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    public partial class AuthenticationMethodConfigurationModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable text with no default, so rows that already exist get NULL here.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "AuthenticationMethods",
                type: "text",
                nullable: true);

            // The column is non-null, so defaultValue false is what lets PostgreSQL fill rows that
            // already exist; without a default, adding it to a non-empty table would fail.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "AuthenticationMethods",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable like Module, so existing rows are left NULL.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "AuthenticationMethods",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "AuthenticationMethods",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever values it held, so reverting loses all four
            // columns' data.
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
