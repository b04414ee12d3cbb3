using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal.SQLite.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class _202630AiAgentChatHistory : Migration
    {
        /// <inheritdoc />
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
