/*
 * Lets chats and their individual messages each store completion, prompt and total token counts.
 * Up adds three non-nullable bigint columns to AiAgentChats and the same three to
 * AiAgentChatMessages, and Down drops all six. The timestamp at the start of the Migration
 * identifier sets where EF Core runs this step among the other PsuDbContext migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations;

/// <inheritdoc />
[DbContext(typeof(PsuDbContext))]
[Migration($"20260727170351_2026.3.0-ChatTokenUsage")]
public partial class _202630ChatTokenUsage : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The default of 0 lets a NOT NULL column be added to a table that already has rows, so
        // existing chats read as zero tokens. The returned builder is discarded because no further
        // column options are set.
        _ = migrationBuilder.AddColumn<long>(
            name: "CompletionTokenCount",
            table: "AiAgentChats",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        _ = migrationBuilder.AddColumn<long>(
            name: "PromptTokenCount",
            table: "AiAgentChats",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        _ = migrationBuilder.AddColumn<long>(
            name: "TotalTokenCount",
            table: "AiAgentChats",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        // The message table gets the same three columns, with the same zero default for existing
        // messages.
        _ = migrationBuilder.AddColumn<long>(
            name: "CompletionTokenCount",
            table: "AiAgentChatMessages",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        _ = migrationBuilder.AddColumn<long>(
            name: "PromptTokenCount",
            table: "AiAgentChatMessages",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        _ = migrationBuilder.AddColumn<long>(
            name: "TotalTokenCount",
            table: "AiAgentChatMessages",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes these columns and every token count in them, and running Up again
        // restores them only as zeros.
        _ = migrationBuilder.DropColumn(
            name: "CompletionTokenCount",
            table: "AiAgentChats");

        _ = migrationBuilder.DropColumn(
            name: "PromptTokenCount",
            table: "AiAgentChats");

        _ = migrationBuilder.DropColumn(
            name: "TotalTokenCount",
            table: "AiAgentChats");

        _ = migrationBuilder.DropColumn(
            name: "CompletionTokenCount",
            table: "AiAgentChatMessages");

        _ = migrationBuilder.DropColumn(
            name: "PromptTokenCount",
            table: "AiAgentChatMessages");

        _ = migrationBuilder.DropColumn(
            name: "TotalTokenCount",
            table: "AiAgentChatMessages");
    }
}
