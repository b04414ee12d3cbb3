/*
 * Rolls back a schema change with Entity Framework Core. Its Down step deletes eight tables,
 * removes ten scheduling columns from Schedules, and removes one column each from Identity,
 * ExecutionEnvironments, Endpoints and AuthenticationMethods.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations;

public partial class AddSchedulesAndTestTables : Migration
{
    /// <summary>
    /// EF Core runs Down when the database is migrated to a point before this migration. Dropping a
    /// table or column discards its stored data, so this rollback loses data.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("ChildProcessAssemblies");
        migrationBuilder.DropTable("ChildProcesses");
        migrationBuilder.DropTable("ChildRunspaces");
        migrationBuilder.DropTable("RateLimitRules");
        migrationBuilder.DropTable("TestCases");
        migrationBuilder.DropTable("TestFiles");
        migrationBuilder.DropTable("TestRuns");
        migrationBuilder.DropTable("TestSuites");
        // DropColumn takes the column name first and the table name second.
        migrationBuilder.DropColumn("Day", "Schedules");
        migrationBuilder.DropColumn("DayOfMonth", "Schedules");
        migrationBuilder.DropColumn("DayOfWeek", "Schedules");
        migrationBuilder.DropColumn("EveryDay", "Schedules");
        migrationBuilder.DropColumn("EveryHour", "Schedules");
        migrationBuilder.DropColumn("EveryMonth", "Schedules");
        migrationBuilder.DropColumn("Hour", "Schedules");
        migrationBuilder.DropColumn("Minute", "Schedules");
        migrationBuilder.DropColumn("Month", "Schedules");
        migrationBuilder.DropColumn("SpecificMonth", "Schedules");
        // The last four calls each remove one column from a different table.
        migrationBuilder.DropColumn("System", "Identity");
        migrationBuilder.DropColumn("Verb", "ExecutionEnvironments");
        migrationBuilder.DropColumn("Credential", "Endpoints");
        migrationBuilder.DropColumn("NameIdPolicy", "AuthenticationMethods");
    }
}
