/*
 * Adds two columns to the PostgreSQL Settings table and drops them again on rollback: a required
 * boolean flag and a nullable text array.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260729211027_2026.3.0-RedactSensitiveJobOutput")]
    public partial class _202630RedactSensitiveJobOutput : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing Settings rows need the default of false to
            // be filled in when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "RedactSensitiveJobOutput",
                table: "Settings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Stored as a PostgreSQL text array, nullable with no default, so existing rows get
            // NULL rather than an empty array.
            migrationBuilder.AddColumn<string[]>(
                name: "SensitiveJobOutputKeys",
                table: "Settings",
                type: "text[]",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values already saved in both columns.
            migrationBuilder.DropColumn(
                name: "RedactSensitiveJobOutput",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "SensitiveJobOutputKeys",
                table: "Settings");
        }
    }
}
