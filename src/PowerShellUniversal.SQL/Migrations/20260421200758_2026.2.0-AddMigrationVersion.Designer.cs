using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260421200758_2026.2.0-AddMigrationVersion")]
    public partial class AddMigrationVersion : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "MigrationVersion",
                table: "SystemSettings",
                type: "int",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "MigrationVersion",
                table: "SystemSettings");
        }
    }
}
