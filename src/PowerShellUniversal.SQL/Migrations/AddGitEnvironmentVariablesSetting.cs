/*
 * Entity Framework Core schema migration that adds a nullable text column, GitEnvironmentVariable,
 * to the GitSettings table and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20260202122052_2026.1.0-AddGitEnvironmentVariablesSetting")]
public partial class AddGitEnvironmentVariablesSetting : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows get null and need no default value.
        migrationBuilder.AddColumn<string>(
            name: "GitEnvironmentVariable",
            table: "GitSettings",
            type: "nvarchar(max)",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any values stored in it.
        migrationBuilder.DropColumn(
            name: "GitEnvironmentVariable",
            table: "GitSettings");
    }
}
