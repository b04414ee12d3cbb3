/*
 * Entity Framework Core migration for the SQLite store. Up adds two nullable text columns to
 * Workflows and creates the AiAgents table. Down removes the table and both columns, returning the
 * schema to its earlier shape.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260310195517_2026.2-AiAgents")]
    public partial class AddAiAgentsMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOCASE collation makes SQLite ignore ASCII letter case when comparing values in this
            // column. The column is nullable, so existing Workflows rows need no default value.
            migrationBuilder.AddColumn<string>(
                name: "SourceModule",
                table: "Workflows",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Takes the same nullable, case-insensitive form as SourceModule, so existing rows are
            // left null.
            migrationBuilder.AddColumn<string>(
                name: "SourceModuleBase",
                table: "Workflows",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // The Sqlite:Autoincrement annotation on Id stops SQLite from reusing the keys of
            // deleted rows. Name, Description, Provider, CustomEndpointUrl and ApiKey are
            // non-nullable, so every insert must supply a value, even an empty string.
            // HasStrongConfidentiality is a bool stored as an INTEGER.
            migrationBuilder.CreateTable(
                name: "AiAgents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: false),
                    Description = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: false),
                    Provider = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: false),
                    CustomEndpointUrl = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: false),
                    ApiKey = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: false),
                    HasStrongConfidentiality = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultModel = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: true),
                    Tags = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: true),
                    Roles = table.Column<string>(type: "TEXT", collation: "NOCASE", nullable: true)
                },
                constraints: table =>
                {
                    // Id alone forms the primary key, and no other constraint or index is
                    // declared.
                    table.PrimaryKey("PK_AiAgents", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up, dropping the new table first.
            migrationBuilder.DropTable(
                name: "AiAgents");

            // Dropping these columns discards any module values stored in them.
            migrationBuilder.DropColumn(
                name: "SourceModule",
                table: "Workflows");

            migrationBuilder.DropColumn(
                name: "SourceModuleBase",
                table: "Workflows");
        }
    }
}
