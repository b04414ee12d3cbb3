/*
 * An Entity Framework Core migration that adds two required integer settings columns to the
 * Settings table in Up and drops both in Down, so rolling back removes them along with any stored
 * values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260729135743_2026.3.0-LargeJobOutputGuardrails")]
    public partial class LargeJobOutputGuardrails : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing Settings rows receive 0 when the column
            // is added.
            migrationBuilder.AddColumn<int>(
                name: "LargeJobOutputBehavior",
                table: "Settings",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Existing rows get 10240, which is 10 MB if the value is read as kilobytes.
            migrationBuilder.AddColumn<int>(
                name: "MaxJobOutputSizeKB",
                table: "Settings",
                type: "int",
                nullable: false,
                defaultValue: 10240);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "LargeJobOutputBehavior",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "MaxJobOutputSizeKB",
                table: "Settings");
        }
    }
}
