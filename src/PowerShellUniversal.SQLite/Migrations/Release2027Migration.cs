/*
 * Rolls back this SQLite schema migration by dropping the LoggingTargets and Vaults tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class Release2027Migration : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes every row it holds, so rolling back loses that data.
            migrationBuilder.DropTable(
                name: "LoggingTargets");

            migrationBuilder.DropTable(
                name: "Vaults");
        }
    }
}
