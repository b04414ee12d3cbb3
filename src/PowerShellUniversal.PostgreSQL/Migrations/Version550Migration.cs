/*
 * Moves the PostgreSQL schema forward by adding columns to several existing tables, creating the
 * ScheduleKeys table and indexing Job.ReadPermission, and moves it back by removing those same
 * objects. Entity Framework Core calls Up when applying the migration and Down when reverting it.
 * The two methods share no state, and each issues its schema operations through the
 * MigrationBuilder in the order written. Most added columns are nullable, so existing rows read
 * NULL for them. The three non-nullable columns carry defaults so existing rows can be filled in.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    public partial class Version550Migration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A nullable text column, so rows present before the migration get NULL here and
            // readers of Icon must accept a missing value.
            migrationBuilder.AddColumn<string>(
                name: "Icon",
                table: "Tags",
                type: "text",
                nullable: true);

            // The six Preference columns on Settings are nullable integers. Existing settings rows
            // therefore hold NULL in each rather than any number, and code mapping these columns
            // must accept NULL.
            migrationBuilder.AddColumn<int>(
                name: "DebugPreference",
                table: "Settings",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ErrorPreference",
                table: "Settings",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "InformationPreference",
                table: "Settings",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ProgressPreference",
                table: "Settings",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "VerbosePreference",
                table: "Settings",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "WarningPreference",
                table: "Settings",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Icon",
                table: "Scripts",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Role",
                table: "Permissions",
                type: "text",
                nullable: true);

            // text[] is a PostgreSQL array type mapped to string[]. NULL and an empty array are
            // different stored values in this column and in SelectedScripts.
            migrationBuilder.AddColumn<string[]>(
                name: "ExcludedScripts",
                table: "Identity",
                type: "text[]",
                nullable: true);

            migrationBuilder.AddColumn<string[]>(
                name: "SelectedScripts",
                table: "Identity",
                type: "text[]",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Version",
                table: "EventHubConnections",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LoginPageCssStylesheet",
                table: "Branding",
                type: "text",
                nullable: true);

            // This column is NOT NULL, so it needs a default. PostgreSQL rejects adding a NOT NULL
            // column without one to a table that already has rows. Existing Branding rows get 0.
            migrationBuilder.AddColumn<int>(
                name: "LoginPageLayout",
                table: "Branding",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "Domain",
                table: "AuthenticationMethods",
                type: "text",
                nullable: true);

            // Same pattern as LoginPageLayout: existing AuthenticationMethods rows are filled with
            // false. Critical on Apps below works the same way.
            migrationBuilder.AddColumn<bool>(
                name: "Native",
                table: "AuthenticationMethods",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "Critical",
                table: "Apps",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Id uses identity by default, so PostgreSQL generates it when an insert omits it but
            // still accepts an explicit value. Both repository columns are nullable text with no
            // uniqueness constraint.
            migrationBuilder.CreateTable(
                name: "ScheduleKeys",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RepositoryId = table.Column<string>(type: "text", nullable: true),
                    RepositoryUrl = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key covers only Id, so duplicate RepositoryId or RepositoryUrl
                    // values are allowed.
                    table.PrimaryKey("PK_ScheduleKeys", x => x.Id);
                });

            // The index is non-unique and covers only ReadPermission. This migration adds neither
            // the Job table nor that column, so both must already exist when Up runs.
            migrationBuilder.CreateIndex(
                name: "IX_Job_ReadPermission",
                table: "Job",
                column: "ReadPermission");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down starts with the new table and index. Dropping them destroys any rows stored in
            // ScheduleKeys, and the later column drops discard their data too, so reverting does
            // not preserve what was written after Up.
            migrationBuilder.DropTable(
                name: "ScheduleKeys");

            migrationBuilder.DropIndex(
                name: "IX_Job_ReadPermission",
                table: "Job");

            // Columns are dropped in the same order Up added them. Each DropColumn stands alone,
            // so their relative order doesn't matter. Every column Up adds must be dropped here,
            // or reapplying Up would fail on a column that already exists.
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

            // Dropping LoginPageLayout also removes its default of 0; reapplying Up recreates the
            // column with that default.
            migrationBuilder.DropColumn(
                name: "LoginPageLayout",
                table: "Branding");

            migrationBuilder.DropColumn(
                name: "Domain",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "Native",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "Critical",
                table: "Apps");
        }
    }
}
