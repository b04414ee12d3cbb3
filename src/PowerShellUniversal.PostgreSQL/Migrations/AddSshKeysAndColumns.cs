/*
 * Schema migration for the PostgreSQL store. Up adds columns to twelve existing tables, creates
 * the SshKeys table and adds two indexes on Job. Down undoes each of those changes. EF Core runs
 * Up when the database moves forward to this migration and Down when it is rolled back past it, so
 * the two must stay mirror images: each column, table or index added in Up needs a matching drop
 * in Down. Each call only queues an operation on the MigrationBuilder, and the operations are
 * applied in the order they were queued.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class AddSshKeysAndColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NOT NULL column added to a table that may already hold rows needs a default. Here
            // PostgreSQL fills every existing Settings row with false, and the same pattern gives
            // 0 or false to each non-nullable column added below.
            migrationBuilder.AddColumn<bool>(
                name: "DisableDatabaseVault",
                table: "Settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Rows that existed before this migration read 0 here, and also in PasswordLength,
            // until they are written again.
            migrationBuilder.AddColumn<int>(
                name: "PasswordExpirationDays",
                table: "Settings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "PasswordLength",
                table: "Settings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Like the Settings columns, the three Scripts columns are NOT NULL with defaults, so
            // existing scripts start with false, 0 and false.
            migrationBuilder.AddColumn<bool>(
                name: "DisplayOutputOnExecute",
                table: "Scripts",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "PortalBehavior",
                table: "Scripts",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "PortalLeaveForm",
                table: "Scripts",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable text columns need no default, so rows created before the migration hold
            // NULL here and readers must handle that.
            migrationBuilder.AddColumn<string>(
                name: "ComputerGroup",
                table: "Schedules",
                type: "text",
                nullable: true);

            // Job gets a column of the same name, type and default, so older schedules and jobs
            // both start at 0.
            migrationBuilder.AddColumn<int>(
                name: "ComputerGroupInvocationType",
                table: "Schedules",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "Folder",
                table: "Schedules",
                type: "text",
                nullable: true);

            // ComputerGroup is added with the same nullable text shape to Schedules, JobQueues and
            // Job.
            migrationBuilder.AddColumn<string>(
                name: "ComputerGroup",
                table: "JobQueues",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ComputerGroup",
                table: "Job",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ComputerGroupInvocationType",
                table: "Job",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // GitSshKey is plain text, here and on Computer. No foreign key to SshKeys is
            // declared, so the schema does not tie its value to any row of that table.
            migrationBuilder.AddColumn<string>(
                name: "GitSshKey",
                table: "GitSettings",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Folders",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "EventHubConnections",
                type: "text",
                nullable: true);

            // Stored as text rather than an address type, so the database does no format checking
            // on the value.
            migrationBuilder.AddColumn<string>(
                name: "RemoteIpv6Address",
                table: "EventHubConnections",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "AutoInclude",
                table: "DashboardPage",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing Computer rows get 0.
            migrationBuilder.AddColumn<int>(
                name: "EditMode",
                table: "Computer",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "GitSshKey",
                table: "Computer",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Name",
                table: "ChildRunspaces",
                type: "text",
                nullable: true);

            // The three Branding columns are free text and start as NULL for the existing branding
            // rows.
            migrationBuilder.AddColumn<string>(
                name: "LoginPageBackgroundColor",
                table: "Branding",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LoginPageFontColor",
                table: "Branding",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LoginPageLogoSize",
                table: "Branding",
                type: "text",
                nullable: true);

            // SshKeys has no foreign keys in either direction, so it can be created after the
            // column changes and dropped first in Down without ordering problems. Its Id is an
            // identity-by-default column: PostgreSQL generates a value when an insert omits Id but
            // still accepts an explicit one. Name and Timestamp are required, while Value and
            // Description may be NULL.
            migrationBuilder.CreateTable(
                name: "SshKeys",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Timestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key goes away with the table in Down, so it needs no separate
                    // drop.
                    table.PrimaryKey("PK_SshKeys", x => x.Id);
                });

            // Both Job indexes are non-unique, so duplicate ComputerName or Status values stay
            // allowed. They speed lookups that filter on those columns but add work to each insert
            // or update of Job.
            migrationBuilder.CreateIndex(
                name: "IX_Job_ComputerName",
                table: "Job",
                column: "ComputerName");

            migrationBuilder.CreateIndex(
                name: "IX_Job_Status",
                table: "Job",
                column: "Status");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored key. Rolling back loses that data even if Up
            // is applied again later.
            migrationBuilder.DropTable(
                name: "SshKeys");

            // Indexes are dropped by name, so these names must match the ones given to CreateIndex
            // in Up exactly.
            migrationBuilder.DropIndex(
                name: "IX_Job_ComputerName",
                table: "Job");

            migrationBuilder.DropIndex(
                name: "IX_Job_Status",
                table: "Job");

            // Dropping a column discards its values. If Up runs again afterward, the columns
            // return holding their defaults (false, 0 or NULL), not the earlier data.
            migrationBuilder.DropColumn(
                name: "DisableDatabaseVault",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "PasswordExpirationDays",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "PasswordLength",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "DisplayOutputOnExecute",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "PortalBehavior",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "PortalLeaveForm",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "ComputerGroup",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "ComputerGroupInvocationType",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "Folder",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "ComputerGroup",
                table: "JobQueues");

            // Job loses both of the columns added to it, and its two indexes were already removed
            // above.
            migrationBuilder.DropColumn(
                name: "ComputerGroup",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "ComputerGroupInvocationType",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "GitSshKey",
                table: "GitSettings");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Folders");

            migrationBuilder.DropColumn(
                name: "Description",
                table: "EventHubConnections");

            migrationBuilder.DropColumn(
                name: "RemoteIpv6Address",
                table: "EventHubConnections");

            migrationBuilder.DropColumn(
                name: "AutoInclude",
                table: "DashboardPage");

            migrationBuilder.DropColumn(
                name: "EditMode",
                table: "Computer");

            // GitSshKey is dropped separately from each table it was added to, first GitSettings
            // above and then Computer here.
            migrationBuilder.DropColumn(
                name: "GitSshKey",
                table: "Computer");

            migrationBuilder.DropColumn(
                name: "Name",
                table: "ChildRunspaces");

            migrationBuilder.DropColumn(
                name: "LoginPageBackgroundColor",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "LoginPageFontColor",
                table: "Branding");

            // This is the last of the columns Up added, so after Down these tables have the shape
            // they had before this migration.
            migrationBuilder.DropColumn(
                name: "LoginPageLogoSize",
                table: "Branding");
        }
    }
}
