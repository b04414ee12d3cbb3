/*
 * Rolls back an Entity Framework Core migration by dropping three AI agent chat tables in a fixed
 * order.
 */
namespace PowerShellUniversal.PostgreSQL.Migrations {
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using PowerShellUniversal;
    
    /// <inheritdoc />
    public partial class _202630AiAgentChatHistory : Migration {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) {
            // Actions and messages are dropped before AiAgentChats, so any foreign keys they hold
            // to that table are gone before it is removed.
            migrationBuilder.DropTable(
                name: "AiAgentChatActions");
            
            migrationBuilder.DropTable(
                name: "AiAgentChatMessages");
            
            migrationBuilder.DropTable(
                name: "AiAgentChats");
        }
    }
}
