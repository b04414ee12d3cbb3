/*
 * EF Core migration for the SQLite store that adds a required integer column to the Settings table
 * on upgrade and removes it again on downgrade.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.Data;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260930171025_2027.1.0-AppTokenCacheDuration")]
    public partial class AppTokenCacheDuration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is not nullable, so every row already in Settings receives the default
            // value 60 when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "AppTokenCacheDurationSeconds",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 60);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored values. Running Up again restores only the
            // default of 60.
            migrationBuilder.DropColumn(
                name: "AppTokenCacheDurationSeconds",
                table: "Settings");
        }
    }
}
