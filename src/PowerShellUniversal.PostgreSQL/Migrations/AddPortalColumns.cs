/*
 * Entity Framework Core migration that adds two portal columns to the PostgreSQL Settings table
 * and drops them again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20241111144216_5.0.16")]
    public partial class AddPortalColumns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of false, so every existing Settings row
            // gets a value when it is added.
            migrationBuilder.AddColumn<bool>(
                name: "PortalDisabled",
                table: "Settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);


            // text[] maps the string list to a PostgreSQL array, and it is nullable so existing
            // rows hold null.
            migrationBuilder.AddColumn<System.Collections.Generic.List<string>>(
                name: "PortalRole",
                table: "Settings",
                type: "text[]",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by dropping both columns, which discards any values stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PortalDisabled",
                table: "Settings");
  

            migrationBuilder.DropColumn(
                name: "PortalRole",
                table: "Settings");
        }
    }
}
