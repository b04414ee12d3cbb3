using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class Release530Migration : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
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
