/*
 * Entity Framework Core migration for the SQLite store that adds an index on the Key column of the
 * Dataitems table and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260805123330_2026.3.0-DataItemsKeyIndex")]
    public partial class DataItemsKeyIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No unique flag is set, so duplicate Key values stay allowed; the index only speeds
            // lookups by Key.
            migrationBuilder.CreateIndex(
                name: "IX_Dataitems_Key",
                table: "Dataitems",
                column: "Key");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback finds the index by name, so this name must match the one Up creates.
            migrationBuilder.DropIndex(
                name: "IX_Dataitems_Key",
                table: "Dataitems");
        }
    }
}
