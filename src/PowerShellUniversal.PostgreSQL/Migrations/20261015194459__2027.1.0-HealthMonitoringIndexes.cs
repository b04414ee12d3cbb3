/*
 * Adds two database indexes and removes them again on rollback: one on UserSessions.ConnectedTime,
 * and a composite one on LogEntry over Feature then TimeStamp.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20261015194459_2027.1.0-HealthMonitoringIndexes")]
public partial class _202710HealthMonitoringIndexes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateIndex(
            name: "IX_UserSessions_ConnectedTime",
            table: "UserSessions",
            column: "ConnectedTime");

        // Feature comes first, so this index helps queries that filter on Feature and then filter
        // or sort by TimeStamp, but not queries on TimeStamp alone.
        migrationBuilder.CreateIndex(
            name: "IX_LogEntry_Feature_TimeStamp",
            table: "LogEntry",
            columns: new[] { "Feature", "TimeStamp" });
    }

    /// <summary>
    /// Drops the indexes by the exact names that Up created.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_UserSessions_ConnectedTime",
            table: "UserSessions");

        migrationBuilder.DropIndex(
            name: "IX_LogEntry_Feature_TimeStamp",
            table: "LogEntry");
    }
}
