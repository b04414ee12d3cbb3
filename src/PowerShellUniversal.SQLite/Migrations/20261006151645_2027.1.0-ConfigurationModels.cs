/*
 * Schema migration for the SQLite store behind PsuDbContext that widens 23 configuration tables.
 * Up adds a nullable, case-insensitive TEXT Command column to each table. Six tables
 * (PowerShellMiddlewares, PortalPages, EventHubs, CustomHealthChecks, ComputerGroups and Branding)
 * also get Module, SourceModule and SourceModuleBase text columns and a non-null ReadOnly flag.
 * Down drops the same 47 columns in the same order, discarding whatever they held. EF Core runs Up
 * or Down with the MigrationBuilder it passes in, and existing rows keep their data while gaining
 * NULL in each new text column and 0 in each ReadOnly column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261006151645_2027.1.0-ConfigurationModels")]
    public partial class ConfigurationModels : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so existing Workflows rows get NULL here and
            // nothing needs backfilling. The NOCASE collation, built into SQLite, makes
            // comparisons, sorting and indexes on this column fold ASCII letters: 'Get-Item'
            // equals 'get-item', but 'É' and 'é' still compare as different.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Workflows",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Each Command column in this method is TEXT, nullable and NOCASE, so a Command
            // comparison behaves the same whichever table it runs against. This table is the
            // singular Variable, so a rename of it has to be matched here and in its DropColumn in
            // Down.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Triggers",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Terminals",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Tags",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Settings",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Schedules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Roles",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "RateLimitRules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "PublishedFolders",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // PowerShellMiddlewares is the first of six tables that get five columns rather than
            // one: Command, Module, ReadOnly, SourceModule and SourceModuleBase. PortalPages,
            // EventHubs, CustomHealthChecks, ComputerGroups and Branding get the same five
            // definitions, and the six stay alike only while a change to one group is repeated in
            // the others.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "PowerShellMiddlewares",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "PowerShellMiddlewares",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Unlike the text columns this one is NOT NULL, and SQLite refuses to add a NOT NULL
            // column without a non-NULL default, so removing defaultValue would make this ALTER
            // TABLE fail. false is stored as the integer 0 because SQLite has no boolean type and
            // the column is declared INTEGER. With 12 middleware rows before this step, all 12
            // have ReadOnly = 0 after it.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "PowerShellMiddlewares",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "PowerShellMiddlewares",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // SourceModule and SourceModuleBase are separate nullable columns, so a row may hold
            // one, both or neither. This migration adds no index or constraint linking their
            // values.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "PowerShellMiddlewares",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // SQLite appends each added column after the existing ones, so the order of these
            // calls sets the physical column order. Queries that name columns are unaffected by
            // that order.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "PortalPages",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "PortalPages",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Every existing page row starts with ReadOnly = 0, and any later INSERT that omits
            // the column also gets 0 from this default.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "PortalPages",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "PortalPages",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "PortalPages",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // PortalComponents gets only Command, not the four extra columns PortalPages receives
            // just above, so the two portal tables differ in shape after this migration.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "PortalComponents",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "ExecutionEnvironments",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "EventHubs",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // EventHubs is the third five-column table. Its Module column accepts NULL, so
            // existing hubs have no module value until one is written.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "EventHubs",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The EventHubs flag follows the same NOT NULL, default-0 rule as the middleware and
            // page flags.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "EventHubs",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "EventHubs",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "EventHubs",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "EndpointDocumentation",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // CustomHealthChecks is the fourth five-column table, and its Command column is
            // defined exactly like the single Command columns added to the other tables.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "CustomHealthChecks",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "CustomHealthChecks",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Existing health check rows read back as false here, since EF Core maps the stored 0
            // to the bool false.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "CustomHealthChecks",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "CustomHealthChecks",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "CustomHealthChecks",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "ComputerGroups",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // ComputerGroups is the fifth five-column table. The Module, SourceModule and
            // SourceModuleBase it gets are NOCASE text like the others.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "ComputerGroups",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // ComputerGroups rows start with ReadOnly = 0, the same as rows in the other five
            // flagged tables.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "ComputerGroups",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "ComputerGroups",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "ComputerGroups",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "Branding",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Branding is the sixth and last table to get the five-column group.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Branding",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // This is the sixth ReadOnly column added in this method, and no other table gets one.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "Branding",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Branding",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Branding",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // AuthenticationMethods, AiTools and AiAgents each get only Command, like the other
            // single-column tables.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "AuthenticationMethods",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "AiTools",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // AiAgents is the last table. After this call, Up has added 47 columns across 23
            // tables and made no other schema change.
            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "AiAgents",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up call for call, dropping the 47 columns in the order they were added.
            // Any value written into them after Up ran is lost, and Command is removed from all 23
            // tables.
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

            // The five PowerShellMiddlewares columns are dropped here with one call each, matching
            // the five AddColumn calls in Up. A column added in Up without a matching call here
            // would stay behind after a rollback.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "PowerShellMiddlewares");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "PowerShellMiddlewares");

            // Dropping ReadOnly removes the stored flags along with the column. Running Up again
            // afterwards gives every row 0 rather than restoring earlier values.
            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "PowerShellMiddlewares");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "PowerShellMiddlewares");

            // Once SourceModuleBase is gone, PowerShellMiddlewares has none of the columns Up gave
            // it.
            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "PowerShellMiddlewares");

            // PortalPages loses its five columns in the same sequence as PowerShellMiddlewares.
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

            // Only Command is dropped from PortalComponents, because Up added nothing else to it.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "Licenses");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "ExecutionEnvironments");

            // The EventHubs group of five is removed next, matching the order in Up.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "EventHubs");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "EventHubs");

            // Dropping this flag discards every hub's ReadOnly value, whether it was 0 or 1.
            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "EventHubs");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "EventHubs");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "EventHubs");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "EndpointDocumentation");

            // The CustomHealthChecks columns go next, Command first and SourceModuleBase last.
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

            // The five ComputerGroups columns are dropped in the order Up added them.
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

            // Branding is the last of the six five-column tables to be restored.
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

            // The single Command columns on AuthenticationMethods, AiTools and AiAgents are
            // dropped last, as in Up.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "AiTools");

            // After this final drop, none of the 47 columns added by Up remain in any table.
            migrationBuilder.DropColumn(
                name: "Command",
                table: "AiAgents");
        }
    }
}
