/*
 * Adds a nullable PostgreSQL text-array column named Scripts to the Schedules table on upgrade,
 * and drops it on downgrade. The attributes bind the migration to PsuDbContext and give the
 * identifier EF Core uses to order and record it.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable CA1861, IDE1006

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260716164832_2026.3.0-ReusableSchedules")]
    public partial class ReusableSchedules : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing schedule rows need no value; the string list is stored as a
            // PostgreSQL text[] array.
            migrationBuilder.AddColumn<List<string>>(
                name: "Scripts",
                table: "Schedules",
                type: "text[]",
                nullable: true
            );
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored script lists, and running Up again recreates
            // it empty.
            migrationBuilder.DropColumn(
                name: "Scripts",
                table: "Schedules"
            );
        }
    }
}
