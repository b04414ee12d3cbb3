/*
 * Rolls back this migration on PostgreSQL by removing the Apps table and the DashboardId link from
 * Tags.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class Dashboards : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key from Tags to Apps goes first, because Apps cannot be dropped while
            // Tags still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_Tags_Apps_DashboardId",
                table: "Tags");

            migrationBuilder.DropTable(
                name: "Apps");

            // The index on DashboardId is removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_Tags_DashboardId",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DashboardId",
                table: "Tags");
        }
    }
}
