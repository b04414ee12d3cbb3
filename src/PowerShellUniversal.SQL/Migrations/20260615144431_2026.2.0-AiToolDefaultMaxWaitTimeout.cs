/*
 * Adds a required integer DefaultMaxWaitTimeoutSeconds column to AiTools when applied, and drops
 * it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class _202620AiToolDefaultMaxWaitTimeout : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows get the default of 30.
            migrationBuilder.AddColumn<int>(
                name: "DefaultMaxWaitTimeoutSeconds",
                table: "AiTools",
                type: "int",
                nullable: false,
                defaultValue: 30);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Stored values are lost here, and applying the migration again resets every row to
            // 30.
            migrationBuilder.DropColumn(
                name: "DefaultMaxWaitTimeoutSeconds",
                table: "AiTools");
        }
    }
}
