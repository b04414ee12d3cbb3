/*
 * EF Core migration that adds separate single-column indexes on the Timestamp and Type columns of
 * the JobOutput table, and drops them again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddJobOutputIndexes : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
         /// <summary>
         /// Runs when migrating forward. The two indexes are independent of each other, so the
         /// order in which they are created does not matter.
         /// </summary>
         protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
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

        /// <summary>
        /// Reverses Up by dropping the indexes under the same names Up gave them. Only the indexes
        /// go; the JobOutput rows stay.
        /// </summary>
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_JobOutput_Timestamp",
                table: "JobOutput");

            migrationBuilder.DropIndex(
                name: "IX_JobOutput_Type",
                table: "JobOutput");
        }
    }
}
