/*
 * Migrates the PostgreSQL schema used by PsuDbContext. Up removes the Job table's ErrorAction
 * column, adds six nullable integer preference columns to Job, and adds a nullable text array
 * Roles column to Dataitems. Down removes those seven columns and restores ErrorAction. The
 * Migration attribute's identifier places this step in order among the context's other migrations.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240719130233_JobActionPreferences")]
    public partial class JobActionPreferences : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping ErrorAction discards its stored values. No step copies them into
            // ErrorPreference, so existing jobs start with that new column null.
            migrationBuilder.DropColumn(
                name: "ErrorAction",
                table: "Job");

            // Each preference column is nullable, so rows already in Job receive null rather than
            // a default value.
            migrationBuilder.AddColumn<int>(
                name: "DebugPreference",
                table: "Job",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ErrorPreference",
                table: "Job",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "InformationPreference",
                table: "Job",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ProgressPreference",
                table: "Job",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "VerbosePreference",
                table: "Job",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "WarningPreference",
                table: "Job",
                type: "integer",
                nullable: true);

            // Roles maps a string array onto PostgreSQL's native text[] column type, so the role
            // names are kept in the Dataitems row itself.
            migrationBuilder.AddColumn<string[]>(
                name: "Roles",
                table: "Dataitems",
                type: "text[]",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DebugPreference",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "ErrorPreference",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "InformationPreference",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "ProgressPreference",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "VerbosePreference",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "WarningPreference",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "Roles",
                table: "Dataitems");

            // ErrorAction comes back non-nullable with default 0, so every existing row gets 0
            // rather than whatever value it held before Up ran.
            migrationBuilder.AddColumn<int>(
                name: "ErrorAction",
                table: "Job",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }
    }
}
