/*
 * Entity Framework Core migration that adds an optional integer column AbandonedJobGroomDays to
 * the PSUJobQueueSetting table in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PsuDbContext))]
    [Migration("20260519124812_2026.2.0-AbandonedJobGroomDays")]
    public partial class _202620AbandonedJobGroomDays : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows receive null and need no default value.
            migrationBuilder.AddColumn<int>(
                name: "AbandonedJobGroomDays",
                table: "PSUJobQueueSetting",
                type: "int",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up; any values stored in the column are lost.
            migrationBuilder.DropColumn(
                name: "AbandonedJobGroomDays",
                table: "PSUJobQueueSetting");
        }
    }
}
