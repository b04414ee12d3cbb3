/*
 * An Entity Framework Core migration for PostgreSQL that adds a nullable text-array column named
 * GitEnvironmentVariable to the GitSettings table, and removes it again when rolled back.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260202122049_2026.1.0-AddGitEnvironmentVariablesSetting")]
    public partial class _202610AddGitEnvironmentVariablesSetting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing GitSettings rows receive NULL and need no
            // default value; the List<string> maps to the text[] type.
            migrationBuilder.AddColumn<List<string>>(
                name: "GitEnvironmentVariable",
                table: "GitSettings",
                type: "text[]",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and any values stored in the column are lost.
            migrationBuilder.DropColumn(
                name: "GitEnvironmentVariable",
                table: "GitSettings");
        }
    }
}
