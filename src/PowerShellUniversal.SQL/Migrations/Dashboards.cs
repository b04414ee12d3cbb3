/*
 * Down reverses the schema change by removing the Apps table and the Tags column that linked tags
 * to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    public partial class Dashboards : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first, since Apps can't be dropped while Tags still references
            // it.
            migrationBuilder.DropForeignKey(
                name: "FK_Tags_Apps_DashboardId",
                table: "Tags");

            migrationBuilder.DropTable(
                name: "Apps");

            // The index is dropped before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_Tags_DashboardId",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DashboardId",
                table: "Tags");
        }
    }
}
