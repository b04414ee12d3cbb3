/*
 * Entity Framework Core migration whose Down step, run when this migration is reverted, drops the
 * LoggingTargets and Vaults tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class DropLoggingTargetsAndVaults : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable call adds a separate operation, applied in the order written.
            migrationBuilder.DropTable(
                name: "LoggingTargets");

            migrationBuilder.DropTable(
                name: "Vaults");
        }
    }
}
