/*
 * Reverts the one-time schedules migration by dropping both of its tables, with the parameter
 * table removed first.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PowerShellUniversal.SQL.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class OneTimeSchedulesMigration : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // If this table has a foreign key to OneTimeSchedules, dropping the schedules table
            // first would fail, so this order must be kept.
            migrationBuilder.DropTable(
                name: "OneTimeScheduleParameter");

            migrationBuilder.DropTable(
                name: "OneTimeSchedules");
        }
    }
}
#pragma warning restore CA1814
