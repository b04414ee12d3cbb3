/*
 * Entity Framework Core migration that adds single-column indexes on JobOutput's Timestamp and
 * Type columns when applied and drops them on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


namespace PowerShellUniversal.SQL.Migrations
{
    public partial class AddJobOutputIndexes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_JobOutput_Timestamp",
                table: "JobOutput",
                column: "Timestamp");

            migrationBuilder.CreateIndex(
                name: "IX_JobOutput_Type",
                table: "JobOutput",
                column: "Type");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down must use the same index names and table as Up, so renaming an index in one
            // requires the same change in the other.
            migrationBuilder.DropIndex(name: "IX_JobOutput_Timestamp", table: "JobOutput");
            migrationBuilder.DropIndex(name: "IX_JobOutput_Type", table: "JobOutput");
        }
    }
}
