/*
 * Undoes the Settings migration when Entity Framework Core rolls it back.
 */
namespace PowerShellUniversal.PostgreSQL.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class Settings : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every row stored in it.
            migrationBuilder.DropTable(
                name: "Settings");
        }
    }
}
