/*
 * Adds a nullable OneTime date-time column to the Schedules table when this Entity Framework Core
 * migration is applied, and drops it again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260720195847_2026.3.0-OneTimeSchedules")]
    public partial class _202630OneTimeSchedules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The DateTime is stored in a SQLite TEXT column, and being nullable lets existing
            // schedule rows keep no value.
            migrationBuilder.AddColumn<DateTime>(
                name: "OneTime",
                table: "Schedules",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any OneTime values already stored.
            migrationBuilder.DropColumn(
                name: "OneTime",
                table: "Schedules");
        }
    }
}
