/*
 * Adds a non-null 64-bit Size column to the Dataitems table when migrating up, and removes it when
 * rolling back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddDataItemSize : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0, since a non-nullable column needs a value for them.
            migrationBuilder.AddColumn<long>("Size", "Dataitems", type: "INTEGER", nullable: false, defaultValue: 0L);
        }

        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any stored sizes.
            migrationBuilder.DropColumn("Size", "Dataitems");
        }
    }
}
