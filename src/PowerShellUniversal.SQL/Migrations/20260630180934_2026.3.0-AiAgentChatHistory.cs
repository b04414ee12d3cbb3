/*
 * Rolls back this Entity Framework Core migration by dropping the three AI agent chat tables,
 * removing the schema registered under the migration ID in the class attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260630180934_2026.3.0-AiAgentChatHistory")]
    public partial class _202630AiAgentChatHistory : Migration
    {
        /// <summary>
        /// Dropping a table also deletes every row stored in it, so rolling back erases all chat
        /// history.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AiAgentChatActions");

            migrationBuilder.DropTable(
                name: "AiAgentChatMessages");

            migrationBuilder.DropTable(
                name: "AiAgentChats");
        }
    }
}
