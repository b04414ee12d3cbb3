using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261116173138_2027.1.0-AvaloniaPortal")]
    public partial class AvaloniaPortalMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "PowerShellContent",
                table: "PortalPages",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PowerShellPath",
                table: "PortalPages",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PortalPages",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "XamlContent",
                table: "PortalPages",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "XamlPath",
                table: "PortalPages",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PortalComponents",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "XamlContent",
                table: "PortalComponents",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "XamlPath",
                table: "PortalComponents",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PowerShellContent",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "PowerShellPath",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "XamlContent",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "XamlPath",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "XamlContent",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "XamlPath",
                table: "PortalComponents");
        }
    }
}
