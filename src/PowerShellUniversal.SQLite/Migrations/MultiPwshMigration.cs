/*
 * Upgrades the SQLite schema by adding two columns to the ExecutionEnvironments table, and Down
 * removes the same two columns to reverse it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class MultiPwshMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows simply hold null; the NOCASE collation makes SQLite
            // compare stored versions without regard to ASCII letter case.
            migrationBuilder.AddColumn<string>(
                name: "PowerShellVersion",
                table: "ExecutionEnvironments",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The column is not nullable, so the default is needed to fill existing rows, which
            // become false (0).
            migrationBuilder.AddColumn<bool>(
                name: "Virtual",
                table: "ExecutionEnvironments",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards whatever values they hold.
            migrationBuilder.DropColumn(
                name: "PowerShellVersion",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "Virtual",
                table: "ExecutionEnvironments");
        }
    }
}
