/*
 * Database migration whose upgrade step sets every RunScripts row with status Running back to
 * Queued.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260629150419_2026.3.0-KeepRunScriptsOnAgent")]
    public class KeepRunScriptsOnAgent : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Raw SQL changes data only, not the schema; the match is on the exact string Running,
            // so rows with any other status are left as they were.
            migrationBuilder.Sql(@"UPDATE ""RunScripts"" SET ""Status"" = 'Queued' WHERE ""Status"" = 'Running'");
        }
    }
}
