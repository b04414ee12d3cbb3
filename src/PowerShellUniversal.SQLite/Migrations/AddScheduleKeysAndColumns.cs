/*
 * Extends the SQLite schema behind PsuDbContext. Up adds columns to existing tables, creates a
 * standalone ScheduleKeys table and indexes Job.ReadPermission, and Down undoes each of those
 * steps. Entity Framework Core runs Up when the database migrates forward past this migration's
 * identifier and Down when it rolls back below it, so the two methods must stay exact mirrors.
 * Every added column either allows NULL or carries a default, which lets existing rows be upgraded
 * without supplying values. Rolling back discards any data held in the added columns and table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20250408215435_5.5.0")]
    /// <inheritdoc />
    public partial class AddScheduleKeysAndColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOCASE makes SQLite compare and index this text case-insensitively, for ASCII
            // letters only. Existing tag rows get NULL here.
            migrationBuilder.AddColumn<string>(
                name: "Icon",
                table: "Tags",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            // The six preference columns are nullable integers, so rows that existed before this
            // migration read back as NULL rather than any set value, and code reading them must
            // handle that case.
            migrationBuilder.AddColumn<int>(
                name: "DebugPreference",
                table: "Settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ErrorPreference",
                table: "Settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "InformationPreference",
                table: "Settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ProgressPreference",
                table: "Settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "VerbosePreference",
                table: "Settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "WarningPreference",
                table: "Settings",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Icon",
                table: "Scripts",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Role",
                table: "Permissions",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            // Unlike most text columns here, the two script columns have no collation. SQLite's
            // default binary comparison therefore applies, and matching on them is case-sensitive.
            migrationBuilder.AddColumn<string>(
                name: "ExcludedScripts",
                table: "Identity",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SelectedScripts",
                table: "Identity",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Version",
                table: "EventHubConnections",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LoginPageCssStylesheet",
                table: "Branding",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            // SQLite cannot add a NOT NULL column to a table without a non-null default, so
            // defaultValue 0 is needed here, and every existing branding row gets layout 0.
            migrationBuilder.AddColumn<int>(
                name: "LoginPageLayout",
                table: "Branding",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "Domain",
                table: "AuthenticationMethods",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            // SQLite has no boolean type, so the flag is stored as INTEGER and existing rows
            // receive 0, meaning false.
            migrationBuilder.AddColumn<bool>(
                name: "Native",
                table: "AuthenticationMethods",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // This follows the same pattern as the flag above: existing apps start with Critical
            // stored as 0.
            migrationBuilder.AddColumn<bool>(
                name: "Critical",
                table: "Apps",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // ScheduleKeys links schedule names to API key names by text alone. No foreign keys
            // are declared, so a row may name a schedule or key that does not exist, and both name
            // columns may be NULL.
            migrationBuilder.CreateTable(
                name: "ScheduleKeys",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ScheduleName = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: true),
                    ApiKeyName = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the sole key. With the Autoincrement annotation SQLite never reuses
                    // the id of a deleted row: if id 5 is the highest and gets deleted, the next
                    // insert still gets 6.
                    table.PrimaryKey("PK_ScheduleKeys", x => x.Id);
                });

            // Job.ReadPermission must already exist from an earlier migration. The index only
            // speeds lookups on that column and adds no uniqueness rule.
            migrationBuilder.CreateIndex(
                name: "IX_Job_ReadPermission",
                table: "Job",
                column: "ReadPermission");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the new table and index before the columns. Neither of them refers to any
            // dropped column, so the order of the column drops that follow does not matter.
            migrationBuilder.DropTable(
                name: "ScheduleKeys");

            migrationBuilder.DropIndex(
                name: "IX_Job_ReadPermission",
                table: "Job");

            // Each DropColumn matches one AddColumn in Up. A column added in Up but left out here
            // would survive a rollback and make the next run of Up fail on a duplicate column.
            migrationBuilder.DropColumn(
                name: "Icon",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "DebugPreference",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ErrorPreference",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "InformationPreference",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "ProgressPreference",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "VerbosePreference",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "WarningPreference",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "Icon",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "Role",
                table: "Permissions");

            migrationBuilder.DropColumn(
                name: "ExcludedScripts",
                table: "Identity");

            migrationBuilder.DropColumn(
                name: "SelectedScripts",
                table: "Identity");

            migrationBuilder.DropColumn(
                name: "Version",
                table: "EventHubConnections");

            migrationBuilder.DropColumn(
                name: "LoginPageCssStylesheet",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "LoginPageLayout",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "Domain",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "Native",
                table: "AuthenticationMethods");

            // This is the last column added by Up. After it, the schema matches its state before
            // this migration, but the data that was stored in the dropped columns is gone.
            migrationBuilder.DropColumn(
                name: "Critical",
                table: "Apps");
        }
    }
}
