/*
 * Adds two required integer columns to the ExecutionEnvironments table when the migration is
 * applied, and drops the same two columns when it is rolled back, so Up and Down must stay mirror
 * images.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260803220002_2026.3.0-RunspaceSaturationWarning")]
    public partial class _202630RunspaceSaturationWarning : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is NOT NULL, the default of 30 is the value that rows already in
            // the table receive when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "RunspaceSaturationWarningDurationSeconds",
                table: "ExecutionEnvironments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 30);

            // Existing rows get 80 here for the same reason.
            migrationBuilder.AddColumn<int>(
                name: "RunspaceSaturationWarningThresholdPercent",
                table: "ExecutionEnvironments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 80);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values stored in both columns.
            migrationBuilder.DropColumn(
                name: "RunspaceSaturationWarningDurationSeconds",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "RunspaceSaturationWarningThresholdPercent",
                table: "ExecutionEnvironments");
        }
    }
}
