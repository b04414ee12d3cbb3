/*
 * An Entity Framework Core migration for PostgreSQL that adds a required boolean
 * ArchiveJobAfterCompletion column, defaulting to false, to the Triggers, Scripts, Schedules and
 * Job tables. Down drops the same four columns, so the two methods must stay mirror images.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    public partial class _202710ArchiveJobAfterCompletion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column allows no nulls, so the default gives rows already in the table the value
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "ArchiveJobAfterCompletion",
                table: "Triggers",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "ArchiveJobAfterCompletion",
                table: "Scripts",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "ArchiveJobAfterCompletion",
                table: "Schedules",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The Job table gets the same flag as the three tables above.
            migrationBuilder.AddColumn<bool>(
                name: "ArchiveJobAfterCompletion",
                table: "Job",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so running Up again resets every row
            // to false.
            migrationBuilder.DropColumn(
                name: "ArchiveJobAfterCompletion",
                table: "Triggers");

            migrationBuilder.DropColumn(
                name: "ArchiveJobAfterCompletion",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "ArchiveJobAfterCompletion",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "ArchiveJobAfterCompletion",
                table: "Job");
        }
    }
}
