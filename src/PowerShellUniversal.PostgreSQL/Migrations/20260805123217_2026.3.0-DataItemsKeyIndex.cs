/*
 * Entity Framework Core migration that adds an index on the Key column of the Dataitems table when
 * applied, and drops it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    public partial class DataItemsKeyIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No unique flag is passed, so duplicate Key values stay allowed.
            migrationBuilder.CreateIndex(
                name: "IX_Dataitems_Key",
                table: "Dataitems",
                column: "Key");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name must match the one used in Up.
            migrationBuilder.DropIndex(
                name: "IX_Dataitems_Key",
                table: "Dataitems");
        }
    }
}
