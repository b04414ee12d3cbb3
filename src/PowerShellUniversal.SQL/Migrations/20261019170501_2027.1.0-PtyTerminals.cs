/*
 * Entity Framework Core migration that adds a boolean IsPty column to TerminalInstance and drops
 * it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class _202710PtyTerminals : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of false, so existing rows read false.
            migrationBuilder.AddColumn<bool>(
                name: "IsPty",
                table: "TerminalInstance",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and any stored IsPty values are lost.
            migrationBuilder.DropColumn(
                name: "IsPty",
                table: "TerminalInstance");
        }
    }
}
