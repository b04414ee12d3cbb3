/*
 * Entity Framework Core migration that adds two database indexes in Up and removes the same two,
 * by name, in Down, so rolling back restores the prior schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261015194512_2027.1.0-HealthMonitoringIndexes")]
    public partial class _202710HealthMonitoringIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Single-column index on ConnectedTime, which helps queries that filter or sort
            // sessions by that time.
            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_ConnectedTime",
                table: "UserSessions",
                column: "ConnectedTime");

            // Column order matters: Feature leads, so this index serves lookups by Feature,
            // optionally narrowed by a TimeStamp range, but not by TimeStamp alone.
            migrationBuilder.CreateIndex(
                name: "IX_LogEntry_Feature_TimeStamp",
                table: "LogEntry",
                columns: new[] { "Feature", "TimeStamp" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Index names here must match those created in Up, or the drop fails.
            migrationBuilder.DropIndex(
                name: "IX_UserSessions_ConnectedTime",
                table: "UserSessions");

            migrationBuilder.DropIndex(
                name: "IX_LogEntry_Feature_TimeStamp",
                table: "LogEntry");
        }
    }
}
