/*
 * Drops thirteen tables in a fixed order, reverting the database to its state before this
 * migration.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// EF Core runs Down when the database is migrated back past this migration, for example
        /// when targeting migration 0.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DbVersion");

            migrationBuilder.DropTable(
                name: "GitStatus");

            migrationBuilder.DropTable(
                name: "JobFeedback");

            migrationBuilder.DropTable(
                name: "JobLog");

            migrationBuilder.DropTable(
                name: "JobOutput");

            migrationBuilder.DropTable(
                name: "JobParameter");

            migrationBuilder.DropTable(
                name: "JobPipelineOutput");

            migrationBuilder.DropTable(
                name: "Notification");

            migrationBuilder.DropTable(
                name: "Upload");

            // Job is dropped after the five Job-prefixed tables, and the last four after every
            // other table; reordering could fail if the database enforces references between them.
            migrationBuilder.DropTable(
                name: "Job");

            migrationBuilder.DropTable(
                name: "AppToken");

            migrationBuilder.DropTable(
                name: "Computer");

            migrationBuilder.DropTable(
                name: "Identity");
        }
    }
}
