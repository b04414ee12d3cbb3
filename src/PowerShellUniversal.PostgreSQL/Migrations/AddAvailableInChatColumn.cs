/*
 * Entity Framework Core migration for the PostgreSQL context that adds a non-nullable boolean
 * AvailableInChat column to AiAgents and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260617192744_2026.3.0")]
    public partial class AddAvailableInChatColumn : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills existing rows, so the NOT NULL column can be added to a
            // table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "AvailableInChat",
                table: "AiAgents",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so a rollback loses which agents
            // were set to true.
            migrationBuilder.DropColumn(
                name: "AvailableInChat",
                table: "AiAgents");
        }
    }
}
