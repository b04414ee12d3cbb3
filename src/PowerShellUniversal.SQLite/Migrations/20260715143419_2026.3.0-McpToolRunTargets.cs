/*
 * Adds two nullable, case-insensitive text columns, Computer and Environment, to the AiTools table
 * in the SQLite schema, and drops them again when the migration is rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class McpToolRunTargets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable lets existing AiTools rows take the column without a default value;
            // NOCASE makes SQLite compare and sort these values ignoring ASCII letter case.
            migrationBuilder.AddColumn<string>(
                name: "Computer",
                table: "AiTools",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "Environment",
                table: "AiTools",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up by dropping both columns, so any values stored in them are lost.
            migrationBuilder.DropColumn(
                name: "Computer",
                table: "AiTools");

            migrationBuilder.DropColumn(
                name: "Environment",
                table: "AiTools");
        }
    }
}
