/*
 * Schema migration for the PostgreSQL store that adds a pair of nullable text columns,
 * SourceModule and SourceModuleBase, to sixteen tables, and removes them again on rollback. Entity
 * Framework Core runs Up when the database is behind this migration and Down when a rollback
 * targets an earlier one. It records the Migration attribute's identifier in its history table and
 * uses that identifier to order migrations. The DbContext attribute binds the migration to
 * PsuDbContext. Up and Down touch the same 32 columns, so applying one after the other restores
 * the schema, but values stored in these columns are lost on Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260304152612_2026.1-SourceModule")]
    public partial class AddSourceModuleColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Table names must match the ones PsuDbContext maps, including the singular Variable.
            // The PostgreSQL provider quotes identifiers, so the names are case-sensitive in the
            // database.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Variable",
                type: "text",
                nullable: true);

            // Both columns are nullable with no default, so existing rows get NULL in each.
            // PostgreSQL can add such a column without rewriting the table's rows. Code reading
            // these entities has to handle null in either value.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Variable",
                type: "text",
                nullable: true);

            // The schema places no constraint between SourceModule and SourceModuleBase, so one
            // can be NULL while the other holds a value.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Triggers",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Triggers",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Terminals",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Terminals",
                type: "text",
                nullable: true);

            // The "text" type is PostgreSQL's unbounded string, so the database enforces no length
            // limit on these values.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Tags",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Tags",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Settings",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Settings",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Scripts",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Scripts",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Schedules",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Schedules",
                type: "text",
                nullable: true);

            // EF Core runs a migration inside a transaction on providers that support
            // transactional DDL, as PostgreSQL does. If any AddColumn fails partway, the columns
            // added before it are rolled back as well.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Roles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Roles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "RateLimitRules",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "RateLimitRules",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "PublishedFolders",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "PublishedFolders",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "PortalComponents",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "PortalComponents",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Licenses",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Licenses",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "ExecutionEnvironments",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "ExecutionEnvironments",
                type: "text",
                nullable: true);

            // AddColumn fails if the column already exists on the table, for example when it was
            // created by hand. Under the migration transaction, that failure leaves none of the
            // columns added.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Endpoints",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Endpoints",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "EndpointDocumentation",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "EndpointDocumentation",
                type: "text",
                nullable: true);

            // No index, foreign key or check constraint is created for either column. Queries that
            // filter on these values get no index support from this migration.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Apps",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Apps",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the columns in the same table order that Up added them. None of the 32
            // columns is referenced by another object created here, so the order carries no
            // dependency. Dropping discards whatever was written to these columns. If the
            // migration is rolled back and then reapplied, every row ends up with NULL in both
            // columns.
            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Triggers");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Triggers");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Terminals");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Terminals");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Schedules");

            // A failure on any single drop is rolled back under the same transaction. The database
            // then keeps all 32 columns, and this migration stays recorded as applied.
            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Roles");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Roles");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "RateLimitRules");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "RateLimitRules");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "PublishedFolders");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "PublishedFolders");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Licenses");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Licenses");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "ExecutionEnvironments");

            // These are the same Endpoints columns Up added; nothing else in Down depends on their
            // removal.
            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Endpoints");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Endpoints");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "EndpointDocumentation");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "EndpointDocumentation");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Apps");

            // After this last drop, the sixteen tables no longer have these columns. EF Core then
            // removes this migration's identifier from its history table, so a later update
            // applies Up again.
            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Apps");
        }
    }
}
