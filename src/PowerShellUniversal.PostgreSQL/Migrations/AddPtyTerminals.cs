/*
 * An Entity Framework Core migration for PostgreSQL that adds a required boolean IsPty column to
 * the TerminalInstance table in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261019170448_2027.1.0-PtyTerminals")]
    public partial class AddPtyTerminals : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so defaultValue false gives every existing row a value
            // when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "IsPty",
                table: "TerminalInstance",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any IsPty values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "IsPty",
                table: "TerminalInstance");
        }
    }
}
