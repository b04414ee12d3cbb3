/*
 * EF Core migration that adds a required integer Provider column to the AiAgents table on upgrade
 * and drops it on downgrade.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddAiAgentProvider : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive 0, because a NOT NULL column added to a populated table needs
            // a default.
            migrationBuilder.AddColumn<int>("Provider", "AiAgents", type: "INTEGER", nullable: false, defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Downgrading discards every stored Provider value.
            migrationBuilder.DropColumn("Provider", "AiAgents");
        }
    }
}
