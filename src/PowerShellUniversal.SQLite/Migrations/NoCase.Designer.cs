using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PsuDbContext))]
    [Migration("20230912230350_NoCase")]
    public partial class NoCase : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AlterDatabase(
                collation: "NOCASE",
                oldCollation: "SQL_Latin1_General_CP1_CS_AS");

            migrationBuilder.AlterColumn<string>(
                name: "Value",
                table: "VariableValues",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "VariableValues",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Value",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Type",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Variable",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Discriminator",
                table: "Variable",
                type: "TEXT",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "TEXT",
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "UserName",
                table: "UserSessions",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "UserAgent",
                table: "UserSessions",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Source",
                table: "UserSessions",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "IpAddress",
                table: "UserSessions",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ConnectionId",
                table: "UserSessions",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ComputerName",
                table: "UserSessions",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "UploadId",
                table: "Upload",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Upload",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "FileName",
                table: "Upload",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ContentType",
                table: "Upload",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Terminal",
                table: "TerminalInstance",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Output",
                table: "TerminalHistory",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Input",
                table: "TerminalHistory",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Title",
                table: "Notification",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Description",
                table: "Notification",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "CreatedBy",
                table: "Notification",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Parameters",
                table: "LogExports",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Content",
                table: "LogExports",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Scope",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Resource",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Properties",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "NodeName",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "MessageTemplate",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Message",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Level",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Feature",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Exception",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "EntryId",
                table: "LogEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Status",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Product",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Licensee",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "LicenseText",
                table: "Licenses",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "JsonData",
                table: "JobPipelineOutput",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Data",
                table: "JobPipelineOutput",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Value",
                table: "JobParameter",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Type",
                table: "JobParameter",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "JobParameter",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "DisplayName",
                table: "JobParameter",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Message",
                table: "JobOutput",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Data",
                table: "JobOutput",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Log",
                table: "JobLog",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Message",
                table: "JobFeedback",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Data",
                table: "JobFeedback",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Trigger",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Tags",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "StatusDescription",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ScriptFullPath",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ScriptCommitId",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Schedule",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Roles",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "RefreshToken",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Output",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Notes",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "IdToken",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Environment",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "CurrentOperation",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Credential",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ComputerName",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Activity",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "AccessToken",
                table: "Job",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "RoleName",
                table: "Identity",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Identity",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "CredentialVault",
                table: "Identity",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "HealthChecks",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Message",
                table: "HealthChecks",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Computer",
                table: "HealthChecks",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ResultMessage",
                table: "GitStatus",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Remote",
                table: "GitStatus",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Location",
                table: "GitStatus",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ComputerName",
                table: "GitStatus",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "CommitId",
                table: "GitStatus",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "UserName",
                table: "GitSettings",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Remote",
                table: "GitSettings",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ProxyUrl",
                table: "GitSettings",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Password",
                table: "GitSettings",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "BundlePath",
                table: "GitSettings",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Branch",
                table: "GitSettings",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "FileName",
                table: "Files",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "UserName",
                table: "EventHubConnections",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "RemoteIpAddress",
                table: "EventHubConnections",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "RemoteComputer",
                table: "EventHubConnections",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "EventHub",
                table: "EventHubConnections",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ConnectionId",
                table: "EventHubConnections",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Computer",
                table: "EventHubConnections",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Computer",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "LoadingInfo",
                table: "Computer",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Token",
                table: "AppToken",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Role",
                table: "AppToken",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Description",
                table: "AppToken",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "License",
                table: "Activations",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "ActivationLicense",
                table: "Activations",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true,
                collation: "NOCASE");
        }
    }
}
