/*
 * EF Core migration that adds five columns to the SQLite Variable table on upgrade and drops them
 * on downgrade. Up adds three nullable text columns and two non-null boolean flags stored as
 * INTEGER; Down removes the same five by name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240402201846_VariablesDb")]
    public partial class VariablesDb : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOCASE makes SQLite compare and sort Description values ignoring ASCII letter case.
            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // A non-null column needs a default so rows already in the table get 0 (false) when it
            // is added.
            migrationBuilder.AddColumn<bool>(
                name: "DisableRunAsSupport",
                table: "Variable",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "MissingSecret",
                table: "Variable",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Role has no collation, so SQLite's default case-sensitive BINARY comparison applies,
            // unlike Description and Vault.
            migrationBuilder.AddColumn<string>(
                name: "Role",
                table: "Variable",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Vault",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <summary>
        /// Dropping these columns discards whatever values they hold.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Description",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "DisableRunAsSupport",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "MissingSecret",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "Role",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "Vault",
                table: "Variable");
        }
    }
}
