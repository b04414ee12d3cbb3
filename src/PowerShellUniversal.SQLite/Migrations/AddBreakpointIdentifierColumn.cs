/*
 * EF Core migration for the SQLite schema: Up adds an Identifier text column to Breakpoints, and
 * Down drops it again to roll the schema back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20241021171912_5.0.13")]
    public partial class AddBreakpointIdentifierColumn : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing rows need no value, and NOCASE makes SQLite compare Identifier
            // values ignoring ASCII letter case.
            migrationBuilder.AddColumn<string>(
                name: "Identifier",
                table: "Breakpoints",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Identifier",
                table: "Breakpoints");
        }
    }
}
