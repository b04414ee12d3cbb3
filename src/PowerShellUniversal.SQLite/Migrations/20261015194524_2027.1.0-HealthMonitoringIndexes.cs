/*
 * Adds two non-unique indexes to the SQLite schema as an Entity Framework Core migration, and
 * drops them on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable IDE1006

[DbContext(typeof(PsuDbContext))]
[Migration("20261015194524_2027.1.0-HealthMonitoringIndexes")]
public partial class HealthMonitoringIndexes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
       migrationBuilder.CreateIndex("IX_UserSessions_ConnectedTime", "UserSessions", "ConnectedTime", null, false, null, null);

       // Feature leads the composite key, so the index serves Feature lookups alone or with a
       // TimeStamp range.
       migrationBuilder.CreateIndex("IX_LogEntry_Feature_TimeStamp", "LogEntry", new string[2]
      { "Feature", "TimeStamp" }, null, false, null, null);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
       // Names must match those created in Up for the rollback to find them.
       migrationBuilder.DropIndex("IX_UserSessions_ConnectedTime", "UserSessions", null);

       migrationBuilder.DropIndex("IX_LogEntry_Feature_TimeStamp", "LogEntry", null);
    }
}
