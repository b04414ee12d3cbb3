/*
 * Adds two nullable text columns, SourceModule and SourceModuleBase, to sixteen tables, and
 * removes them again on rollback. Both columns use SQLite's NOCASE collation. EF Core calls Up
 * when the migration is applied and Down when it is reverted, and it records each applied
 * migration in its history table, so Up does not run again while that record exists. Up issues
 * thirty-two AddColumn operations, and Down issues the thirty-two matching DropColumn operations
 * in the same table order. Neither direction copies or transforms any data.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class SourceModuleMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each item's origin is recorded as a pair of columns, SourceModule and
            // SourceModuleBase, and every table in this migration gets both with identical
            // settings. Any new column added here should follow the same pattern and get a
            // matching DropColumn in Down.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The collation is part of the column definition in SQLite and can only be changed
            // later by rebuilding the table. A query on this column therefore ignores ASCII case
            // unless it names another collation explicitly.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Adding a nullable column with no default is a plain ALTER TABLE ADD COLUMN in
            // SQLite. No existing row is rewritten and the table is not rebuilt, so this step's
            // cost does not grow with table size.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Triggers",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Because the column allows null, SQLite needs no default value for this step. Adding
            // a NOT NULL column through ALTER TABLE would require one.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Triggers",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // ALTER TABLE ADD COLUMN appends the column after every existing column of Terminals.
            // A SELECT * therefore returns SourceModule last, and code that reads columns by name
            // is unaffected.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Terminals",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Nothing at the database level ties SourceModuleBase to SourceModule. No constraint
            // links the two, so a row can hold a value in one and null in the other.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Terminals",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // TEXT gives the column text affinity in SQLite. There is no length limit, and a
            // number written to it is stored as text.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Tags",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Tags",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Every Settings row that existed before this migration reads back null in both
            // columns until something writes them, so readers must handle null.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Settings",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Settings",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // NOCASE folds only the ASCII letters A to Z. Two module names that differ only in the
            // case of a non-ASCII letter still compare as different.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Scripts",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The column's collation also applies to ORDER BY, GROUP BY and, by default, to any
            // index later created on this column, not only to equality tests in a WHERE clause.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Scripts",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Each AddColumn names its table as a string. If no table of that name exists, SQLite
            // rejects the statement, and applying the migration fails at this step.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Schedules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Schedules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The string type argument sets the CLR type only. With #nullable disable it carries
            // no nullable annotation, so the column's nullability comes solely from nullable:
            // true.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Roles",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Roles",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The columns are independent of each other, so the tables in Up could be listed in
            // any order and the resulting schema would be the same.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "RateLimitRules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "RateLimitRules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Pre-existing rows hold null, not empty text. A filter such as SourceModule = '' does
            // not match them, and selecting them needs IS NULL.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "PublishedFolders",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "PublishedFolders",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "PortalComponents",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "PortalComponents",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "ExecutionEnvironments",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "ExecutionEnvironments",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Endpoints",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Endpoints",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // No index, unique constraint or foreign key is created for either column. Many rows
            // may share one value, and a lookup by module has no index to use.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "EndpointDocumentation",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "EndpointDocumentation",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Apps",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // This is the last of the thirty-two additions. After it, every listed table carries
            // both columns, all of them null for rows that existed before Up ran.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Apps",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops both columns from every table that Up changed, so whatever module names
            // were stored in them are lost on rollback. Going back up restores the columns empty,
            // as null, and the data is not recovered.
            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Variable");

            // The drop order inside Down does not matter, because the columns are independent of
            // each other. Every table touched in Up must still appear here with both columns so
            // that a rollback leaves the schema exactly as it was before.
            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Variable");

            // Down follows the same table order as Up, so the two lists can be compared side by
            // side to check that each table appears with both columns.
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

            // Dropping the column discards its value for every row of Tags, including rows created
            // before Up ran that were later given a module value.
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

            // Down runs only when the database is reverted to a point before this migration. EF
            // Core then removes this migration from its history table, so a later update runs Up
            // again.
            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Schedules");

            // After rollback, a query that names SourceModule against Roles fails with a
            // no-such-column error instead of returning null.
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

            // DropColumn needs only the column and table names. The type, nullability and
            // collation used in Up are not repeated here.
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

            // After this last drop, each of the sixteen tables has exactly the columns it had
            // before Up.
            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Apps");
        }
    }
}
