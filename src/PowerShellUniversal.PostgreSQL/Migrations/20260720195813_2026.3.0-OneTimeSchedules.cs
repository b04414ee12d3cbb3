/*
 * Reverts the one-time schedules schema change by dropping two tables, the parameter table first
 * and then the schedules table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class _202630OneTimeSchedules : Migration
    {
        /// <summary>
        /// Entity Framework Core runs Down when this migration is rolled back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "OneTimeScheduleParameter");

            migrationBuilder.DropTable(
                name: "OneTimeSchedules");
        }

    }

}
