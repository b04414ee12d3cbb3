/*
 * Reverts the dashboard schema change, removing the Apps table and the DashboardId link that Tags
 * holds to it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class Dashboards : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first, so Apps is no longer referenced when dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_Tags_Apps_DashboardId",
                table: "Tags");

            migrationBuilder.DropTable(
                name: "Apps");

            // The index is removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_Tags_DashboardId",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DashboardId",
                table: "Tags");
        }
    }
}
