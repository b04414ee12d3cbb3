/*
 * Adds two non-nullable integer columns to the Settings table when the schema is upgraded, and
 * removes them on downgrade. Existing rows are filled from each column's default value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable
namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class _202630LargeJobOutputGuardrails : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows already in Settings receive 0 here, because a non-nullable column needs a value
            // for them.
            migrationBuilder.AddColumn<int>(
                name: "LargeJobOutputBehavior",
                table: "Settings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The default of 10240 KB works out to 10 MB (10240 / 1024).
            migrationBuilder.AddColumn<int>(
                name: "MaxJobOutputSizeKB",
                table: "Settings",
                type: "integer",
                nullable: false,
                defaultValue: 10240);
        }

        /// <summary>
        /// Dropping these columns discards any values saved in them since Up ran.
        /// </summary>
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
