/*
 * Removes the access-control columns from the Scripts and Apps tables in the SQLite schema and can
 * put them back. Up drops AccessControls and Anonymous from Scripts and AccessControls from Apps.
 * Down re-adds the same three columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240503093641_DeleteAccessControls")]
    public partial class DeleteAccessControls : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AccessControls",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "Anonymous",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "AccessControls",
                table: "Apps");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The columns come back as non-null, so every existing row gets the default 0 and the
            // values that were dropped are not restored.
            migrationBuilder.AddColumn<int>(
                name: "AccessControls",
                table: "Scripts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // SQLite has no boolean type, so this bool column is stored as INTEGER and false is
            // written as 0.
            migrationBuilder.AddColumn<bool>(
                name: "Anonymous",
                table: "Scripts",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Apps gets back only AccessControls, because Up dropped Anonymous from Scripts alone.
            migrationBuilder.AddColumn<int>(
                name: "AccessControls",
                table: "Apps",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }
    }
}
