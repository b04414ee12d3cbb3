/*
 * Adds two composite indexes on the Job table, each led by ScriptFullPath and paired with EndTime
 * or Id; Down drops both by the same names.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class _202630JobScriptIndexes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ScriptFullPath comes first, so this index can serve filters on script path alone or
            // on path plus EndTime, but not EndTime alone.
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
            // These names must match the ones created in Up exactly.
            migrationBuilder.DropIndex(
                name: "IX_Job_ScriptFullPath_EndTime",
                table: "Job");

            migrationBuilder.DropIndex(
                name: "IX_Job_ScriptFullPath_Id",
                table: "Job");
        }
    }
}
