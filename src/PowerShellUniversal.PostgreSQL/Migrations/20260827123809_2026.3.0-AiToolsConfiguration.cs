/*
 * Adds four columns to the AiTools table in PostgreSQL through Entity Framework Core migrations,
 * and removes the same four when the migration is rolled back. Up adds three nullable text columns
 * and one non-nullable boolean column; Down drops each of them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    public partial class _202630AiToolsConfiguration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable text, so rows already in the table get null here and need no default.
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "AiTools",
                type: "text",
                nullable: true);

            // Non-nullable, so existing rows need a value; defaultValue false fills them, letting
            // the column be added to a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "ReadOnly",
                table: "AiTools",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "AiTools",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "AiTools",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops these columns, and any values stored in them are lost.
            migrationBuilder.DropColumn(
                name: "Module",
                table: "AiTools");

            migrationBuilder.DropColumn(
                name: "ReadOnly",
                table: "AiTools");

            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "AiTools");

            // Drops the last of the four columns that Up adds.
            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "AiTools");
        }
    }
}
