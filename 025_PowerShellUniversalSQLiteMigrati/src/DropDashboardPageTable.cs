using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal.Data;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class DropDashboardPageTable : Migration
    {
        /// <summary>
        /// Rolling back this step deletes the DashboardPage table, so any dashboard page rows
        /// stored in it are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only Down is overridden, so applying this step changes nothing in the schema.
            migrationBuilder.DropTable(
                name: "DashboardPage");
        }
    }
}
