/*
 * Entity Framework Core migration that adds two required integer settings to the
 * ExecutionEnvironments table in Up and drops them again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260803215824_2026.3.0-RunspaceSaturationWarning")]
    public partial class _202630RunspaceSaturationWarning : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows need a value, so the default of 30
            // is written into every current row and used for inserts that omit it.
            migrationBuilder.AddColumn<int>(
                name: "RunspaceSaturationWarningDurationSeconds",
                table: "ExecutionEnvironments",
                type: "int",
                nullable: false,
                defaultValue: 30);

            // Existing rows receive 80 here.
            migrationBuilder.AddColumn<int>(
                name: "RunspaceSaturationWarningThresholdPercent",
                table: "ExecutionEnvironments",
                type: "int",
                nullable: false,
                defaultValue: 80);
        }

        /// <summary>
        /// Rolling back removes both columns along with any values stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "RunspaceSaturationWarningDurationSeconds",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "RunspaceSaturationWarningThresholdPercent",
                table: "ExecutionEnvironments");
        }
    }
}
