/*
 * Adds two columns to the ExecutionEnvironments table through an Entity Framework Core migration:
 * Up creates them and Down drops them again, restoring the earlier schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;
using PowerShellUniversal.SQL.Migrations;


#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class MultiPwshMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist get NULL and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "PowerShellVersion",
                table: "ExecutionEnvironments",
                type: "nvarchar(max)",
                nullable: true);

            // Non-nullable, so the default of false fills every existing row and the column can be
            // added without failing.
            migrationBuilder.AddColumn<bool>(
                name: "Virtual",
                table: "ExecutionEnvironments",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever values it holds, so rolling back loses them.
            migrationBuilder.DropColumn(
                name: "PowerShellVersion",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "Virtual",
                table: "ExecutionEnvironments");
        }
    }
}
