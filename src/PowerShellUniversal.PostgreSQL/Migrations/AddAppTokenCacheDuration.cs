/*
 * Entity Framework Core migration that adds a required integer AppTokenCacheDurationSeconds column
 * to the Settings table and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260930171007_2027.1.0-AppTokenCacheDuration")]
    public partial class AddAppTokenCacheDuration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows already in Settings get 60 through the column default.
            migrationBuilder.AddColumn<int>(
                name: "AppTokenCacheDurationSeconds",
                table: "Settings",
                type: "integer",
                nullable: false,
                defaultValue: 60);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored durations, so running Up again resets every
            // row to 60.
            migrationBuilder.DropColumn(
                name: "AppTokenCacheDurationSeconds",
                table: "Settings");
        }
    }
}
