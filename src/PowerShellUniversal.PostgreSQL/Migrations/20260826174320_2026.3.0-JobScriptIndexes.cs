/*
 * Schema migration that adds two composite indexes to the Job table, each led by ScriptFullPath
 * and paired with EndTime or Id; Down drops both to restore the earlier schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations;

public partial class _202630JobScriptIndexes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ScriptFullPath leads, so queries filtering on it can use the index to order or range
        // over EndTime.
        migrationBuilder.CreateIndex(
            name: "IX_Job_ScriptFullPath_EndTime",
            table: "Job",
            columns: new[] { "ScriptFullPath", "EndTime" });

        migrationBuilder.CreateIndex(
            name: "IX_Job_ScriptFullPath_Id",
            table: "Job",
            columns: new[] { "ScriptFullPath", "Id" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Names must match those created in Up, or the rollback cannot find the indexes.
        migrationBuilder.DropIndex(
            name: "IX_Job_ScriptFullPath_EndTime",
            table: "Job");

        migrationBuilder.DropIndex(
            name: "IX_Job_ScriptFullPath_Id",
            table: "Job");
    }
}
