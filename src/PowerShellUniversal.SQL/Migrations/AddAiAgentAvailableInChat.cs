/*
 * An EF Core migration for PsuDbContext that adds a required boolean AvailableInChat column to the
 * AiAgents table in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260617192757_2026.3.0")]
    public partial class AddAiAgentAvailableInChat : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a default value and are filled
            // with false.
            migrationBuilder.AddColumn<bool>(
                name: "AvailableInChat",
                table: "AiAgents",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored values. Running Up again resets every row to
            // false.
            migrationBuilder.DropColumn(
                name: "AvailableInChat",
                table: "AiAgents");
        }
    }
}
