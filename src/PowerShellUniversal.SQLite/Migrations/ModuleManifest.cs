/*
 * An Entity Framework Core migration for SQLite that adds a nullable ManifestContent text column
 * to the Modules table on upgrade and drops it again on downgrade.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class ModuleManifest : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Modules rows need no default value; NOCASE makes SQLite
            // compare this column case-insensitively.
            migrationBuilder.AddColumn<string>(
                name: "ManifestContent",
                table: "Modules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, discarding any stored manifest text.
            migrationBuilder.DropColumn(
                name: "ManifestContent",
                table: "Modules"
            );
        }
    }
}
