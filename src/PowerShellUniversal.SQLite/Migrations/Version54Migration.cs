/*
 * Moves the SQLite schema behind PsuDbContext forward by one step. It first removes four foreign
 * keys that point at Identity and drops the DbVersion table. It then adds non-null columns to
 * existing tables and creates the EndpointTestRequests and JobQueues tables with their indexes.
 * Finally it adds the four Identity foreign keys back with cascade delete. Because the keys are
 * dropped at the start and restored at the end under the same names, the two ends of the method
 * must stay in step.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20250304215452_5.4")]
    public partial class Version54Migration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key is removed here so the matching AddForeignKey near the end can recreate it
            // under the same name without a name clash.
            migrationBuilder.DropForeignKey("FK_JobFeedback_Identity_IdentityId", "JobFeedback");

            migrationBuilder.DropForeignKey("FK_LogExports_Identity_IdentityId", "LogExports");

            migrationBuilder.DropForeignKey("FK_Notification_Identity_IdentityId", "Notification");

            migrationBuilder.DropForeignKey("FK_TerminalInstance_Identity_IdentityId", "TerminalInstance");

            // Dropping the table also discards every row it holds, and nothing here copies that
            // data elsewhere.
            migrationBuilder.DropTable("DbVersion");

            // A non-null column added to a table that already has rows needs a default. SQLite
            // stores this bool as INTEGER, so each existing Variable row gets 0, meaning false.
            migrationBuilder.AddColumn<bool>("PasswordNotRequired", "Variable", "INTEGER", nullable: false, defaultValue: false);

            migrationBuilder.AddColumn<bool>("DisableFirstRun", "Settings", "INTEGER", nullable: false, defaultValue: false);

            migrationBuilder.AddColumn<bool>("PortalOpenInNewWindow", "Scripts", "INTEGER", nullable: false, defaultValue: false);

            // Each existing role starts with Priority 0, so all current roles share the same
            // priority until they are edited.
            migrationBuilder.AddColumn<int>("Priority", "Roles", "INTEGER", nullable: false, defaultValue: 0);

            migrationBuilder.AddColumn<int>("Type", "ExecutionEnvironments", "INTEGER", nullable: false, defaultValue: 0);

            migrationBuilder.AddColumn<bool>("Disabled", "Endpoints", "INTEGER", nullable: false, defaultValue: false);

            migrationBuilder.AddColumn<int>("Type", "Computer", "INTEGER", nullable: false, defaultValue: 0);

            // Most text columns use NOCASE collation, so equality tests and index lookups ignore
            // ASCII letter case. ValidationPath has no collation, so it keeps SQLite's default
            // case-sensitive comparison.
            migrationBuilder.CreateTable("EndpointTestRequests", table => new
            {
                Id = table.Column<long>("INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                EndpointName = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                Token = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                Method = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                Script = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                Body = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                ContentType = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                Validation = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                ValidationPath = table.Column<string>("TEXT", nullable: true),
                Passed = table.Column<bool>("INTEGER", nullable: false),
                IdentityId = table.Column<long>("INTEGER", nullable: true)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_EndpointTestRequests", x => x.Id);
                // IdentityId is nullable. Deleting an Identity row deletes the test requests that
                // reference it, while rows with a null IdentityId are not affected.
                table.ForeignKey("FK_EndpointTestRequests_Identity_IdentityId",
                    x => x.IdentityId,
                    "Identity",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

            // This table has no foreign keys. JobId is a plain nullable integer, so the database
            // does not check that it names an existing job. CorrelationId is a required Guid
            // stored as TEXT.
            migrationBuilder.CreateTable("JobQueues", table => new
            {
                Id = table.Column<long>("INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                Type = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                Queue = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                Status = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                ScriptPath = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                QueueTime = table.Column<DateTime>("TEXT", nullable: false),
                Schedule = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                Input = table.Column<string>("TEXT", nullable: true, collation: "NOCASE"),
                JobId = table.Column<long>("INTEGER", nullable: true),
                CorrelationId = table.Column<Guid>("TEXT", nullable: false)
            }, constraints: table => { table.PrimaryKey("PK_JobQueues", x => x.Id); });

            // Indexing the foreign-key column lets a cascade delete from Identity find the
            // dependent rows without scanning the whole table.
            migrationBuilder.CreateIndex("IX_EndpointTestRequests_IdentityId", "EndpointTestRequests", "IdentityId");

            migrationBuilder.CreateIndex("IX_JobQueues_CorrelationId", "JobQueues", "CorrelationId");

            migrationBuilder.CreateIndex("IX_JobQueues_JobId", "JobQueues", "JobId");

            // Schedule uses NOCASE collation, so this index serves lookups that ignore letter
            // case.
            migrationBuilder.CreateIndex("IX_JobQueues_Schedule", "JobQueues", "Schedule");

            // The key is re-added with cascade delete, so deleting an Identity row also deletes
            // the JobFeedback rows that point at it.
            migrationBuilder.AddForeignKey("FK_JobFeedback_Identity_IdentityId", 
                "JobFeedback", 
                "IdentityId", 
                "Identity", 
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey("FK_LogExports_Identity_IdentityId",
                "LogExports",
                "IdentityId",
                "Identity",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey("FK_Notification_Identity_IdentityId",
                "Notification",
                "IdentityId",
                "Identity",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This is the last of the four restored keys, and it gives TerminalInstance the same
            // cascade rule as the other three tables.
            migrationBuilder.AddForeignKey("FK_TerminalInstance_Identity_IdentityId",
                "TerminalInstance",
                "IdentityId",
                "Identity",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
