/*
 * An Entity Framework Core migration that adds a required boolean EmbedInPortal column to
 * BlazorPages in the SQLite store, and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240618190237_EmbedInPortal")]
    public partial class EmbedInPortal : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores the boolean as INTEGER, and the false default fills existing rows so
            // the non-null rule holds.
            migrationBuilder.AddColumn<bool>(
                name: "EmbedInPortal",
                table: "BlazorPages",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back loses every stored EmbedInPortal value.
            migrationBuilder.DropColumn(
                name: "EmbedInPortal",
                table: "BlazorPages");
        }
    }
}
