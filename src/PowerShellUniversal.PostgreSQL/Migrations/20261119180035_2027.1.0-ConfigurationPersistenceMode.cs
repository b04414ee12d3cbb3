/*
 * Adds a nullable text column, ConfigurationPersistence, to the SystemSettings table when the
 * schema is upgraded, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
#nullable disable
namespace PowerShellUniversal.PostgreSQL.Migrations{
public partial class ConfigurationPersistenceModeMigration: Migration
{
protected override void Up(MigrationBuilder migrationBuilder)
{
// Nullable, so existing rows get null and need no default value.
migrationBuilder.AddColumn<string>(name: "ConfigurationPersistence", table: "SystemSettings", type: "text", nullable: true);

}

protected override void Down(MigrationBuilder migrationBuilder)
{
// Dropping the column discards any values stored in it.
migrationBuilder.DropColumn(name: "ConfigurationPersistence", table: "SystemSettings" );

}    }}
