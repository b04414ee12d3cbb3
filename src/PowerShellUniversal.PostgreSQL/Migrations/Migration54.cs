/*
 * Reverts a PostgreSQL schema change through Entity Framework Core's migration builder, with
 * operations applied in the order they are listed. Down removes four foreign keys that point at
 * Identity, then drops two tables and seven columns. It then recreates the DbVersion table and
 * finally restores the same four foreign keys with NoAction delete behaviour.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class Migration54 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys from JobFeedback, LogExports, Notification and TerminalInstance to
            // Identity are removed first and added again at the end of Down, so the definitions
            // given below are the ones left in place.
            migrationBuilder.DropForeignKey(
                name: "FK_JobFeedback_Identity_IdentityId",
                table: "JobFeedback");

            migrationBuilder.DropForeignKey(
                name: "FK_LogExports_Identity_IdentityId",
                table: "LogExports");

            migrationBuilder.DropForeignKey(
                name: "FK_Notification_Identity_IdentityId",
                table: "Notification");

            migrationBuilder.DropForeignKey(
                name: "FK_TerminalInstance_Identity_IdentityId",
                table: "TerminalInstance");

            // Dropping these tables discards every row they hold along with their structure.
            migrationBuilder.DropTable(
                name: "EndpointTestRequests");

            migrationBuilder.DropTable(
                name: "JobQueues");

            // Each dropped column takes its stored values with it, for every row of its table.
            migrationBuilder.DropColumn(
                name: "PasswordNotRequired",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "DisableFirstRun",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "PortalOpenInNewWindow",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "Priority",
                table: "Roles");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "Disabled",
                table: "Endpoints");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "Computer");

            // DbVersion gets a non-null bigint Id that PostgreSQL generates as an identity column
            // by default, so inserts may leave Id out. It also gets a non-null integer Version and
            // a non-null timezone-aware Modified timestamp.
            migrationBuilder.CreateTable(
                name: "DbVersion",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    Modified = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is named PK_DbVersion and covers only Id.
                    table.PrimaryKey("PK_DbVersion", x => x.Id);
                });

            // With NoAction, the database refuses to delete an Identity row while a JobFeedback
            // row still references it. The three keys that follow behave the same way for their
            // tables.
            migrationBuilder.AddForeignKey(
                name: "FK_JobFeedback_Identity_IdentityId",
                table: "JobFeedback",
                column: "IdentityId",
                principalTable: "Identity",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_LogExports_Identity_IdentityId",
                table: "LogExports",
                column: "IdentityId",
                principalTable: "Identity",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_Notification_Identity_IdentityId",
                table: "Notification",
                column: "IdentityId",
                principalTable: "Identity",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            // This is the last restored key; after it, all four tables again reference Identity.Id
            // through their IdentityId column.
            migrationBuilder.AddForeignKey(
                name: "FK_TerminalInstance_Identity_IdentityId",
                table: "TerminalInstance",
                column: "IdentityId",
                principalTable: "Identity",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
