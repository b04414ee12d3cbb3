/*
 * EF Core migration for the SQLite PsuDbContext that adds a nullable TargetUrl text column to the
 * Notification table in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260428204528_2026.2.0-NotificationTargetUrl")]
    public partial class _202620NotificationTargetUrl : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get NULL and need no default. SQLite's NOCASE collation
            // makes comparisons on this column ignore ASCII letter case.
            migrationBuilder.AddColumn<string>(
                name: "TargetUrl",
                table: "Notification",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards any TargetUrl values already stored.
            migrationBuilder.DropColumn(
                name: "TargetUrl",
                table: "Notification");
        }
    }
}
