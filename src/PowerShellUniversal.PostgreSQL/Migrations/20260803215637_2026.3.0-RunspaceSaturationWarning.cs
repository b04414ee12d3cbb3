/*
 * Adds two required integer columns to the ExecutionEnvironments table in PostgreSQL through an
 * Entity Framework Core migration, and Down removes both again. Default values fill the columns
 * for rows that already exist.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260803215637_2026.3.0-RunspaceSaturationWarning")]
    public partial class RunspaceSaturationWarning : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 30 fills this column on existing rows, because it is added as NOT
            // NULL.
            migrationBuilder.AddColumn<int>(
                name: "RunspaceSaturationWarningDurationSeconds",
                table: "ExecutionEnvironments",
                type: "integer",
                nullable: false,
                defaultValue: 30);

            // Same pattern as the column above, with 80 written into existing rows.
            migrationBuilder.AddColumn<int>(
                name: "RunspaceSaturationWarningThresholdPercent",
                table: "ExecutionEnvironments",
                type: "integer",
                nullable: false,
                defaultValue: 80);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops the column, so any values stored in it are lost.
            migrationBuilder.DropColumn(
                name: "RunspaceSaturationWarningDurationSeconds",
                table: "ExecutionEnvironments");

            // This mirrors the second AddColumn in Up.
            migrationBuilder.DropColumn(
                name: "RunspaceSaturationWarningThresholdPercent",
                table: "ExecutionEnvironments");
        }
    }
}
