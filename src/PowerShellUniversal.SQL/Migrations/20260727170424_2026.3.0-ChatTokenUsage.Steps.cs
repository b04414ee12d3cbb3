/*
 * An Entity Framework Core migration that adds three 64-bit token count columns (completion,
 * prompt and total) to both the AiAgentChats and AiAgentChatMessages tables, and removes them
 * again on rollback. EF Core's migrator calls Up when applying the migration and Down when
 * reverting it, and it tracks this step by the migration id on the class attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace PowerShellUniversal.SQL.Migrations
{
[DbContext(typeof(PsuDbContext))]
    [Migration("20260727170424_2026.3.0-ChatTokenUsage")]
    public partial class _202630ChatTokenUsage : Migration
    {
        /// <summary>
        /// Each column is non-nullable with a default of 0L, so rows that already exist receive
        /// zero instead of breaking the NOT NULL constraint when the column is added to a populated
        /// table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Chat-level counters; the same three column names are added to the message table
            // further down, since column names only need to be unique within a table.
            migrationBuilder.AddColumn<long>(
                name: "CompletionTokenCount",
                table: "AiAgentChats",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "PromptTokenCount",
                table: "AiAgentChats",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "TotalTokenCount",
                table: "AiAgentChats",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Message-level counters use the same bigint type and zero default as the chat-level
            // ones.
            migrationBuilder.AddColumn<long>(
                name: "CompletionTokenCount",
                table: "AiAgentChatMessages",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "PromptTokenCount",
                table: "AiAgentChatMessages",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "TotalTokenCount",
                table: "AiAgentChatMessages",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);
        }

        /// <summary>
        /// Drops the six columns that Up added, so any token counts stored in them are lost on
        /// rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "CompletionTokenCount",
                table: "AiAgentChats");

            migrationBuilder.DropColumn(
                name: "PromptTokenCount",
                table: "AiAgentChats");

            migrationBuilder.DropColumn(
                name: "TotalTokenCount",
                table: "AiAgentChats");

            migrationBuilder.DropColumn(
                name: "CompletionTokenCount",
                table: "AiAgentChatMessages");

            migrationBuilder.DropColumn(
                name: "PromptTokenCount",
                table: "AiAgentChatMessages");

            migrationBuilder.DropColumn(
                name: "TotalTokenCount",
                table: "AiAgentChatMessages");
        }
    }
}
