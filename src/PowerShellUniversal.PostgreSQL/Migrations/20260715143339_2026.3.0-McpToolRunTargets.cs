/*
 * Adds two nullable text columns, Computer and Environment, to the AiTools table of the PostgreSQL
 * schema; Down drops exactly the columns Up adds, so a rollback restores the earlier table shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260715143339_2026.3.0-McpToolRunTargets")]
    public partial class AddAiToolsColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so rows already in AiTools get null here and the column
            // can be added without backfilling.
            migrationBuilder.AddColumn<string>(
                name: "Computer",
                table: "AiTools",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Environment",
                table: "AiTools",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in these columns; a later Up brings them back
            // empty.
            migrationBuilder.DropColumn(
                name: "Computer",
                table: "AiTools");

            migrationBuilder.DropColumn(
                name: "Environment",
                table: "AiTools");
        }
    }
}
