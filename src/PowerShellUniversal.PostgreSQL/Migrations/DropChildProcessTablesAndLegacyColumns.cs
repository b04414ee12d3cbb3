/*
 * Reverts this EF Core migration on PostgreSQL by dropping eight tables and fourteen columns
 * spread over five other tables. Each step is a separate schema operation that EF Core runs in the
 * order written, and any rows or values held by the dropped objects are lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    public partial class DropChildProcessTablesAndLegacyColumns : Migration
    {
        /// <summary>
        /// EF Core runs this when the database is migrated back to a migration earlier than this
        /// one.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Where one table holds a foreign key to another, the referencing table has to be
            // dropped first, or PostgreSQL rejects the drop; the listed order is the order of
            // execution.
            migrationBuilder.DropTable(
                name: "ChildProcessAssemblies");

            migrationBuilder.DropTable(
                name: "ChildProcesses");

            migrationBuilder.DropTable(
                name: "ChildRunspaces");

            migrationBuilder.DropTable(
                name: "RateLimitRules");

            migrationBuilder.DropTable(
                name: "TestCases");

            migrationBuilder.DropTable(
                name: "TestFiles");

            migrationBuilder.DropTable(
                name: "TestRuns");

            migrationBuilder.DropTable(
                name: "TestSuites");

            // The ten Schedules columns below are removed one by one, leaving the Schedules table
            // and its other columns in place.
            migrationBuilder.DropColumn(
                name: "Day",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "DayOfMonth",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "DayOfWeek",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "EveryDay",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "EveryHour",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "EveryMonth",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "Hour",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "Minute",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "Month",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "SpecificMonth",
                table: "Schedules");

            // The remaining drops each remove a single column from a different table, so they do
            // not depend on one another's order.
            migrationBuilder.DropColumn(
                name: "System",
                table: "Identity");

            migrationBuilder.DropColumn(
                name: "Verb",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "Credential",
                table: "Endpoints");

            migrationBuilder.DropColumn(
                name: "NameIdPolicy",
                table: "AuthenticationMethods");

        }
    }
}
