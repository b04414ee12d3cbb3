/*
 * Adds two indexes to the HealthEvent table when this EF Core migration runs against SQLite.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261015194524_2027.1.0-HealthMonitoringIndexes")]
    public partial class HealthMonitoringIndexes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // HealthCheckId leads, so this index serves per-check queries filtered or sorted by
            // Timestamp.
            migrationBuilder.CreateIndex(
                name: "IX_HealthEvent_HealthCheckId_Timestamp",
                table: "HealthEvent",
                columns: new[] { "HealthCheckId", "Timestamp" });

            // A separate index is needed because the composite one cannot serve queries on
            // Timestamp alone.
            migrationBuilder.CreateIndex(
                name: "IX_HealthEvent_Timestamp",
                table: "HealthEvent",
                column: "Timestamp");
        }
    }
}
