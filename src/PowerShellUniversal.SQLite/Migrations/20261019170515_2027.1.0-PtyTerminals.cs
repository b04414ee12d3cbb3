/*
 * Entity Framework Core migration for SQLite that adds a required boolean IsPty column to the
 * TerminalInstance table, and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class AddPtyTerminals : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores the boolean as INTEGER, and the false default lets existing rows meet
            // the non-null rule, so earlier terminals read as IsPty false.
            migrationBuilder.AddColumn<bool>(
                name: "IsPty",
                table: "TerminalInstance",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every IsPty value stored since Up ran.
            migrationBuilder.DropColumn(
                name: "IsPty",
                table: "TerminalInstance");
        }
    }
}
