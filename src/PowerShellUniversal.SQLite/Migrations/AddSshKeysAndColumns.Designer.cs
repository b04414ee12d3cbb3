using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddSshKeysAndColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "DisableDatabaseVault",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "PasswordExpirationDays",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "PasswordLength",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "DisplayOutputOnExecute",
                table: "Scripts",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "PortalBehavior",
                table: "Scripts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "PortalLeaveForm",
                table: "Scripts",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ComputerGroup",
                table: "Schedules",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ComputerGroupInvocationType",
                table: "Schedules",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "Folder",
                table: "Schedules",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ComputerGroup",
                table: "JobQueues",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ComputerGroup",
                table: "Job",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ComputerGroupInvocationType",
                table: "Job",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "GitSshKey",
                table: "GitSettings",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Folders",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "EventHubConnections",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RemoteIpv6Address",
                table: "EventHubConnections",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "AutoInclude",
                table: "DashboardPage",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "EditMode",
                table: "Computer",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "GitSshKey",
                table: "Computer",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Name",
                table: "ChildRunspaces",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LoginPageBackgroundColor",
                table: "Branding",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LoginPageFontColor",
                table: "Branding",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LoginPageLogoSize",
                table: "Branding",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "SshKeys",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: false),
                    Thumbprint = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: true),
                    Password = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SshKeys", x => x.Id);
                });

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
            migrationBuilder.DropTable(
                name: "SshKeys");

            migrationBuilder.DropIndex(
                name: "IX_Job_ComputerName",
                table: "Job");

            migrationBuilder.DropIndex(
                name: "IX_Job_Status",
                table: "Job");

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

            migrationBuilder.DropColumn(
                name: "LoginPageLogoSize",
                table: "Branding");
        }
    }
}
