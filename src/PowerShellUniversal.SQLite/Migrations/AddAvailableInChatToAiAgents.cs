/*
 * An Entity Framework Core migration that adds a required boolean AvailableInChat column to the
 * AiAgents table and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddAvailableInChatToAiAgents : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no boolean type, so the flag is stored as INTEGER; the false default
            // fills existing rows so the NOT NULL constraint holds.
            migrationBuilder.AddColumn<bool>(
                name: "AvailableInChat",
                table: "AiAgents",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored flag, so reapplying Up resets all rows to false.
            migrationBuilder.DropColumn(
                name: "AvailableInChat",
                table: "AiAgents");
        }
    }
}
