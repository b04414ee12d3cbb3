/*
 * Extends the PostgreSQL schema by adding configuration columns to 23 existing tables through
 * Entity Framework Core migrations. Up adds a nullable text Command column to every one of those
 * tables. Six of them (PowerShellMiddlewares, PortalPages, EventHubs, CustomHealthChecks,
 * ComputerGroups and Branding) also get Module, ReadOnly, SourceModule and SourceModuleBase
 * columns, for 47 new columns in all. Down drops exactly those 47 columns, so applying Up and then
 * Down returns the table shapes to what they were before. No statement in either direction reads
 * or rewrites row data; each one only changes a column definition.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class _202710ConfigurationModels : Migration
    {
        /// <summary>
        /// Each AddColumn call here becomes one ALTER TABLE ... ADD COLUMN statement, run in the
        /// order written. No column depends on another, so the order only affects how the steps
        /// read, not the result. The table names must match existing tables exactly, casing
        /// included, or that statement fails against the database.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every Command column is nullable text with no default. Rows that already exist
            // simply read NULL after the migration, so nothing has to be backfilled, and callers
            // must treat a missing Command as a normal value rather than an error.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Workflows",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Variable",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Triggers",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Terminals",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Tags",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Settings",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Schedules",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Roles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "RateLimitRules",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "PublishedFolders",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "PowerShellMiddlewares",
                type: "text",
                nullable: true);

            // PowerShellMiddlewares is the first of six tables that get the full five-column
            // group: Command, Module, ReadOnly, SourceModule and SourceModuleBase. The same five
            // names and types repeat below for PortalPages, EventHubs, CustomHealthChecks,
            // ComputerGroups and Branding.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "PowerShellMiddlewares",
                type: "text",
                nullable: true);

            // ReadOnly is the only non-nullable column this migration adds. PostgreSQL refuses to
            // add a NOT NULL column to a table that already has rows unless the column has a
            // default. The defaultValue of false lets the ALTER succeed and gives every existing
            // row ReadOnly = false. Removing the default, or making it nullable, changes what
            // existing rows read back.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "PowerShellMiddlewares",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // SourceModule and SourceModuleBase are nullable text like Command. For a table that
            // already holds three rows, all three read NULL in both columns right after Up runs.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "PowerShellMiddlewares",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "PowerShellMiddlewares",
                type: "text",
                nullable: true);

            // PortalPages receives the same five columns with the same types and nullability as
            // PowerShellMiddlewares, so code that handles one table's group can rely on an
            // identical shape in the other.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "PortalPages",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "PortalPages",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "PortalPages",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "PortalPages",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "PortalPages",
                type: "text",
                nullable: true);

            // PortalComponents gets only Command, unlike PortalPages just above. Anything written
            // for the five-column group must not assume Module, ReadOnly, SourceModule or
            // SourceModuleBase exist on this table.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "PortalComponents",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Licenses",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "ExecutionEnvironments",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "EventHubs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "EventHubs",
                type: "text",
                nullable: true);

            // As on the other tables with the group, ReadOnly on EventHubs is NOT NULL with
            // default false, so existing event hub rows become ReadOnly = false.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "EventHubs",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "EventHubs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "EventHubs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "EndpointDocumentation",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "CustomHealthChecks",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "CustomHealthChecks",
                type: "text",
                nullable: true);

            // CustomHealthChecks follows the same pattern: existing rows read false for ReadOnly
            // and NULL for Command, Module, SourceModule and SourceModuleBase.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "CustomHealthChecks",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "CustomHealthChecks",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "CustomHealthChecks",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "ComputerGroups",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "ComputerGroups",
                type: "text",
                nullable: true);

            // ComputerGroups gets the same non-nullable ReadOnly with default false, so the ALTER
            // succeeds even when the table already holds rows.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "ComputerGroups",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "ComputerGroups",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "ComputerGroups",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Branding",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Branding",
                type: "text",
                nullable: true);

            // Branding is the last table to get the five-column group, and its ReadOnly column
            // likewise defaults to false for existing rows.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "Branding",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Branding",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Branding",
                type: "text",
                nullable: true);

            // AuthenticationMethods, AiTools and AiAgents get Command only, like the other 14
            // tables outside the group.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "AuthenticationMethods",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "AiTools",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "AiAgents",
                type: "text",
                nullable: true);
        }

        /// <summary>
        /// Down removes the same 47 columns that Up adds and walks the tables in the same order
        /// rather than in reverse. That works because no column is referenced by an index, key or
        /// another column, so each drop stands alone. Dropping a column discards its stored values
        /// for good. Running Up again afterwards brings the columns back as NULL text and false
        /// booleans, not the earlier data. A column added to Up must get a matching DropColumn
        /// here, or a rollback leaves it behind.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Command",
                table: "Workflows");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Triggers");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Terminals");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Roles");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "RateLimitRules");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "PublishedFolders");

            // The five drops for PowerShellMiddlewares mirror its five AddColumn calls in Up.
            // Leaving any of them out would leave that column in place after a rollback.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "PowerShellMiddlewares");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "PowerShellMiddlewares");

            // Dropping ReadOnly also removes its default of false, since the default belongs to
            // the column definition. Re-running Up recreates both the column and the default.
            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "PowerShellMiddlewares");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "PowerShellMiddlewares");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "PowerShellMiddlewares");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Licenses");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "EventHubs");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "EventHubs");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "EventHubs");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "EventHubs");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "EventHubs");

            // EndpointDocumentation had only Command added, so Command is the only column dropped
            // from it.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "EndpointDocumentation");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "CustomHealthChecks");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "CustomHealthChecks");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "CustomHealthChecks");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "CustomHealthChecks");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "CustomHealthChecks");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "ComputerGroups");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "ComputerGroups");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "ComputerGroups");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "ComputerGroups");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "ComputerGroups");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "AiTools");

            // This drop pairs with the last AddColumn in Up. Keeping the two lists in step is what
            // makes Up followed by Down leave the schema as it was.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "AiAgents");
        }
    }
}
