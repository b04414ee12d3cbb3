/*
 * Entity Framework Core migration that adds an integer AbandonedJobGroomDays column to the
 * PsuSettings table in PostgreSQL, and drops that column again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260519124802_2026.2.0-AbandonedJobGroomDays")]
    /// <inheritdoc />
    public partial class _202620AbandonedJobGroomDays : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of 0 fills every existing PsuSettings row
            // when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "AbandonedJobGroomDays",
                table: "PsuSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up; any values stored in the column are lost when it is dropped.
            migrationBuilder.DropColumn(
                name: "AbandonedJobGroomDays",
                table: "PsuSettings");
        }
    }
}
