/*
 * An Entity Framework Core migration for the PostgreSQL schema that adds a nullable text Command
 * column to Vaults and three columns to LoggingTargets. Down drops exactly the four columns that
 * Up adds, so reverting restores the earlier column set. Any data written into those columns is
 * lost on revert.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261007124800_2027.1.0-DatabaseConfigurationMetadata")]
    public partial class DatabaseConfigurationMetadataMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing Vaults rows simply hold NULL and need no
            // default value.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Vaults",
                type: "text",
                nullable: true);

            // ReadOnly is non-nullable, so the default of false fills existing LoggingTargets
            // rows. Without it, PostgreSQL would reject adding the column to a table that already
            // has rows.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "LoggingTargets",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Both source columns are nullable text, so existing rows read NULL after the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "LoggingTargets",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "LoggingTargets",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it since Up ran.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "Vaults");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "LoggingTargets");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "LoggingTargets");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "LoggingTargets");
        }
    }
}
