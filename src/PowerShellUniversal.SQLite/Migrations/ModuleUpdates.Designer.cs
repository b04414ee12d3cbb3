using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class ModuleUpdates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "CheckForModuleUpdates",
                table: "Settings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "UpdatedVersion",
                table: "Modules",
                type: "TEXT",
                collation: "NOCASE",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "ComputerId",
                table: "Dataitems",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "Persistent",
                table: "Dataitems",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateIndex(
                name: "IX_Dataitems_ComputerId",
                table: "Dataitems",
                column: "ComputerId");

            migrationBuilder.AddForeignKey(
                name: "FK_Dataitems_Computer_ComputerId",
                table: "Dataitems",
                column: "ComputerId",
                principalTable: "Computer",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Dataitems_Computer_ComputerId",
                table: "Dataitems");

            migrationBuilder.DropIndex(
                name: "IX_Dataitems_ComputerId",
                table: "Dataitems");

            migrationBuilder.DropColumn(
                name: "CheckForModuleUpdates",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "UpdatedVersion",
                table: "Modules");

            migrationBuilder.DropColumn(
                name: "ComputerId",
                table: "Dataitems");

            migrationBuilder.DropColumn(
                name: "Persistent",
                table: "Dataitems");
        }
    }
}
