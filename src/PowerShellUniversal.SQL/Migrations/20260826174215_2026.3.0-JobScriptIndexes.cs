/*
 * An Entity Framework Core migration that adds two composite indexes on the Job table, both keyed
 * first on ScriptFullPath, and removes them again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260826174215_2026.3.0-JobScriptIndexes")]
    public partial class _202630JobScriptIndexes : Migration
    {
        /// <summary>
        /// Each index leads with ScriptFullPath, so queries filtering by script can then order or
        /// range over EndTime or Id.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_Job_ScriptFullPath_EndTime",
                table: "Job",
                columns: new[] { "ScriptFullPath", "EndTime" });

            migrationBuilder.CreateIndex(
                name: "IX_Job_ScriptFullPath_Id",
                table: "Job",
                columns: new[] { "ScriptFullPath", "Id" });
        }

        /// <summary>
        /// Drops the indexes by the exact names used in Up, undoing it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_Job_ScriptFullPath_EndTime",
                table: "Job");

            migrationBuilder.DropIndex(
                name: "IX_Job_ScriptFullPath_Id",
                table: "Job");
        }
    }
}
