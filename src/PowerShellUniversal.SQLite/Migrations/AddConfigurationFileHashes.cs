/*
 * Entity Framework Core migration adding a nullable, case-insensitive ContentHash text column to
 * ConfigurationFiles, and dropping it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddConfigurationFileHashes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable lets existing rows stay without a hash; NOCASE makes SQLite compare hashes
            // ignoring letter case.
            migrationBuilder.AddColumn<string>(name: "ContentHash", table: "ConfigurationFiles", type: "TEXT", maxLength: 64, nullable: true, collation: "NOCASE");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards any stored hashes.
            migrationBuilder.DropColumn(
                name: "ContentHash",
                table: "ConfigurationFiles");
        }
    }
}
