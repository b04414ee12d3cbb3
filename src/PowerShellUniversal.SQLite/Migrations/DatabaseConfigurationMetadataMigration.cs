/*
 * Adds four columns to the SQLite schema when applied and removes them when rolled back: one text
 * column on Vaults and three on LoggingTargets. Up and Down mirror each other, so a column added
 * in one must be dropped in the other.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class DatabaseConfigurationMetadataMigration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in Vaults get NULL; NOCASE makes SQLite compare its values
            // ignoring ASCII letter case.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Vaults",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The column is NOT NULL, so existing LoggingTargets rows need this default, stored as
            // integer 0.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "LoggingTargets",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "LoggingTargets",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "LoggingTargets",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values already stored in these columns, so a rollback loses
            // them.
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
