/*
 * Reverses a schema migration by dropping fifteen tables through Entity Framework Core's
 * MigrationBuilder in Down, which runs when the database is rolled back past this migration.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations;

/// <inheritdoc />
public partial class Init : Migration
{
    /// <inheritdoc />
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
            name: "TerminalInstance");

        migrationBuilder.DropTable(
            name: "Upload");

        migrationBuilder.DropTable(
            name: "Variable");

        // Job is dropped only after the five tables whose names start with Job; if any of them
        // holds a foreign key to Job, dropping Job earlier would be rejected.
        migrationBuilder.DropTable(
            name: "Job");

        // AppToken, Computer and Identity come last, so any reference to them from the tables
        // above is already gone.
        migrationBuilder.DropTable(
            name: "AppToken");

        migrationBuilder.DropTable(
            name: "Computer");

        migrationBuilder.DropTable(
            name: "Identity");
    }
}
