/*
 * Entity Framework Core migration for the PostgreSQL context that adds two columns to the
 * ExecutionEnvironments table in Up and removes them again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260723193334_2026.3.0-MultiPwsh")]
    public partial class AddMultiPwshSupport : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so rows that already exist get null here.
            migrationBuilder.AddColumn<string>(
                name: "PowerShellVersion",
                table: "ExecutionEnvironments",
                type: "text",
                nullable: true);

            // The column is non-nullable, so the default of false is what fills it for rows that
            // already exist.
            migrationBuilder.AddColumn<bool>(
                name: "Virtual",
                table: "ExecutionEnvironments",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns also discards any values stored in them.
            migrationBuilder.DropColumn(
                name: "PowerShellVersion",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "Virtual",
                table: "ExecutionEnvironments");
        }
    }
}
