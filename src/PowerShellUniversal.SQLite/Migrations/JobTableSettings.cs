/*
 * Adds a nullable TEXT column, JobTabColumns, to the Identity table on upgrade and drops it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PowerShellUniversal.SQLite;
#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class JobTableSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default, so existing Identity rows simply hold
            // null.
            migrationBuilder.AddColumn<string>(
                name: "JobTabColumns",
                table: "Identity",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values already stored in it.
            migrationBuilder.DropColumn(
                name: "JobTabColumns",
                table: "Identity");
        }
    }
}
