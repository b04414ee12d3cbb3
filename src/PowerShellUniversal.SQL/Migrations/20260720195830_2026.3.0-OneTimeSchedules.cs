/*
 * Adds an index on the schedules table's next trigger time column, and removes it again when this
 * Entity Framework Core migration is reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260720195830_2026.3.0-OneTimeSchedules")]
    public partial class OneTimeSchedulesMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is non-unique by default, so several schedules can share one next trigger
            // time.
            migrationBuilder.CreateIndex(
                name: "IX_PsuSchedules_NextTriggerTime",
                table: "PsuSchedules",
                column: "NextTriggerTime");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the index by the same name Up created; the column and its data stay.
            migrationBuilder.DropIndex(
                name: "IX_PsuSchedules_NextTriggerTime",
                table: "PsuSchedules");
        }
    }
}
