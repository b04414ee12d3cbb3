/*
 * An Entity Framework Core migration for PostgreSQL that adds a nullable ContentHash text column
 * to the ConfigurationFiles table in Up and removes it again in Down, so the two methods undo each
 * other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
#nullable disable
namespace PowerShellUniversal.PostgreSQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20261008173450_2027.1.0-ConfigurationFileHashes")]
public partial class AddContentHashToConfigurationFiles : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing rows need no value. The 64-character limit appears
        // both in the database type and in maxLength.
        migrationBuilder.AddColumn<string>(
            name: "ContentHash",
            table: "ConfigurationFiles",
            type: "character varying(64)",
            maxLength: 64,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Rolling back drops the column, and any values stored in it are lost.
        migrationBuilder.DropColumn(
            name: "ContentHash",
            table: "ConfigurationFiles");
    }
}
