/*
 * Entity Framework Core migration that adds an optional Theme text column to the Identity table,
 * and removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240515180035_IdentityTheme")]
    public partial class IdentityTheme : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with a null default, so existing Identity rows need no
            // backfill; NOCASE makes SQLite ignore ASCII case when comparing or sorting.
            migrationBuilder.AddColumn<string>(
                name: "Theme",
                table: "Identity",
                type: "TEXT",
                nullable: true,
                defaultValue: null,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and any theme values already stored are lost.
            migrationBuilder.DropColumn(
                name: "Theme",
                table: "Identity");
        }
    }
}
