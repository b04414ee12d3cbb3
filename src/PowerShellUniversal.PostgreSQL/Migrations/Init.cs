/*
 * Removes this migration's schema from a PostgreSQL database by dropping each of its 29 tables. EF
 * Core calls Down when the database is migrated back to a point before this migration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class Init : Migration
    {
        /// <summary>
        /// Each DropTable call queues an operation on migrationBuilder, and EF Core runs the queued
        /// operations in the order they were added. The listed order is therefore the order in
        /// which the tables are dropped.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes its rows, indexes and constraints, so running Down
            // discards all data stored in these tables.
            migrationBuilder.DropTable(
                name: "Activations");

            migrationBuilder.DropTable(
                name: "ComputerTag");

            migrationBuilder.DropTable(
                name: "DbVersion");

            migrationBuilder.DropTable(
                name: "EventHubConnections");

            migrationBuilder.DropTable(
                name: "GitBundles");

            migrationBuilder.DropTable(
                name: "GitSettings");

            migrationBuilder.DropTable(
                name: "GitStatus");

            migrationBuilder.DropTable(
                name: "HealthChecks");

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
                name: "Licenses");

            migrationBuilder.DropTable(
                name: "LogEntry");

            migrationBuilder.DropTable(
                name: "LogExports");

            migrationBuilder.DropTable(
                name: "Notification");

            migrationBuilder.DropTable(
                name: "ProductVersions");

            migrationBuilder.DropTable(
                name: "TerminalHistory");

            migrationBuilder.DropTable(
                name: "Upload");

            migrationBuilder.DropTable(
                name: "UserSessions");

            migrationBuilder.DropTable(
                name: "VariableValues");

            // Variable is dropped after VariableValues, and the tables from here on come after all
            // the others. PostgreSQL refuses to drop a table while a foreign key from another
            // table still references it, so this order must hold wherever such keys exist.
            migrationBuilder.DropTable(
                name: "Variable");

            migrationBuilder.DropTable(
                name: "Files");

            migrationBuilder.DropTable(
                name: "Job");

            migrationBuilder.DropTable(
                name: "TerminalInstance");

            migrationBuilder.DropTable(
                name: "AppToken");

            migrationBuilder.DropTable(
                name: "Computer");

            // Identity is dropped last. Any new table that references it, Computer or AppToken
            // needs its drop placed above these.
            migrationBuilder.DropTable(
                name: "Identity");
        }
    }
}
