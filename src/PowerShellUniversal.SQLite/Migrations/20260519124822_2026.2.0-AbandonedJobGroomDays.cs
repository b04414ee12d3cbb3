/*
 * Adds a required integer AbandonedJobGroomDays column to the Settings table of the SQLite schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260519124822_2026.2.0-AbandonedJobGroomDays")]
    public partial class AbandonedJobGroomDaysMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so every existing Settings row needs a value and gets the
            // default 0. The C# long is stored as SQLite's INTEGER type.
            migrationBuilder.AddColumn<long>(
                name: "AbandonedJobGroomDays",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);
        }
    }
}
