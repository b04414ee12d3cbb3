/*
 * Moves schedules from an integer reference into the Identity table to a text Identity column, and
 * back again. Up removes the foreign key, its index and then the column; Down rebuilds them in
 * reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class ScheduleIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Schedules_Identity_IdentityId",
                table: "Schedules");

            migrationBuilder.DropIndex(
                name: "IX_Schedules_IdentityId",
                table: "Schedules");

            // No values are copied across, so existing IdentityId links are discarded rather than
            // turned into text.
            migrationBuilder.DropColumn(
                name: "IdentityId",
                table: "Schedules");

            // With NOCASE, SQLite compares this column ignoring ASCII case, so "Admin" matches
            // "admin".
            migrationBuilder.AddColumn<string>(
                name: "Identity",
                table: "Schedules",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Identity",
                table: "Schedules");

            // The column comes back nullable and empty, because the text values dropped above are
            // not mapped back to ids.
            migrationBuilder.AddColumn<long>(
                name: "IdentityId",
                table: "Schedules",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Schedules_IdentityId",
                table: "Schedules",
                column: "IdentityId");

            // The index and the key are created only after the column exists, since both refer to
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_Schedules_Identity_IdentityId",
                table: "Schedules",
                column: "IdentityId",
                principalTable: "Identity",
                principalColumn: "Id");
        }
    }
}
