using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal.Data;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class DropDashboardPageTable : Migration
    {
        /// <summary>
        /// Applying this step deletes the DashboardPage table, so any dashboard page rows
        /// stored in it are lost.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Up is overridden; no Down operations are defined for this step.
            migrationBuilder.DropTable(
                name: "DashboardPage");
        }
    }
}
