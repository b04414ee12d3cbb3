/*
 * Changes the SQLite schema in both directions. Up replaces the Job table's single ErrorAction
 * column with six nullable integer preference columns and adds a nullable text Roles column to
 * Dataitems. Down removes those seven columns and restores ErrorAction. Entity Framework Core runs
 * Up when applying the migration and Down when reverting it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class JobActionPreferences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping ErrorAction discards its stored values, and no step copies them into
            // ErrorPreference, so existing rows leave Up with null in every new preference column.
            migrationBuilder.DropColumn(
                name: "ErrorAction",
                table: "Job");

            // Each preference column is nullable, so rows written before this migration need no
            // default value.
            migrationBuilder.AddColumn<int>(
                name: "DebugPreference",
                table: "Job",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ErrorPreference",
                table: "Job",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "InformationPreference",
                table: "Job",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ProgressPreference",
                table: "Job",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "VerbosePreference",
                table: "Job",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "WarningPreference",
                table: "Job",
                type: "INTEGER",
                nullable: true);

            // Roles belongs to Dataitems, not Job, but it is added and removed together with the
            // preference columns.
            migrationBuilder.AddColumn<string>(
                name: "Roles",
                table: "Dataitems",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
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

            // ErrorAction returns as a non-null integer, so the default of 0 fills every existing
            // row; preference values held before the revert are not carried back into it.
            migrationBuilder.AddColumn<int>(
                name: "ErrorAction",
                table: "Job",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }
    }
}
