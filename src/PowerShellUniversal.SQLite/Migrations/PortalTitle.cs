/*
 * Entity Framework Core migration that adds a PortalTitle text column to the SQLite Branding table
 * and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class PortalTitle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value; NOCASE makes SQLite compare titles
            // ignoring ASCII case.
            migrationBuilder.AddColumn<string>(
                name: "PortalTitle",
                table: "Branding",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored titles.
            migrationBuilder.DropColumn(
                name: "PortalTitle",
                table: "Branding");
        }
    }
}
