/*
 * Migration that replaces the Job table's single non-null ErrorAction integer column with six
 * nullable integer preference columns and adds a nullable Roles text column to Dataitems. Down
 * undoes each change so the schema returns to its prior shape, though not the prior data.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240719130241_JobActionPreferences")]
    /// <inheritdoc />
    public partial class JobActionPreferences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping ErrorAction discards its stored values, and nothing in this migration
            // copies them into ErrorPreference.
            migrationBuilder.DropColumn(
                name: "ErrorAction",
                table: "Job");

            // Each preference column is nullable with no default, so existing Job rows get NULL.
            migrationBuilder.AddColumn<int>(
                name: "DebugPreference",
                table: "Job",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ErrorPreference",
                table: "Job",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "InformationPreference",
                table: "Job",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ProgressPreference",
                table: "Job",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "VerbosePreference",
                table: "Job",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "WarningPreference",
                table: "Job",
                type: "int",
                nullable: true);

            // nvarchar(max) is a SQL Server type; being nullable, existing Dataitems rows need no
            // value for Roles.
            migrationBuilder.AddColumn<string>(
                name: "Roles",
                table: "Dataitems",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the seven added columns in the same order Up created them.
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

            // ErrorAction comes back as non-null with default 0, so every existing Job row gets 0
            // rather than its value from before Up ran.
            migrationBuilder.AddColumn<int>(
                name: "ErrorAction",
                table: "Job",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }
    }
}
