/*
 * Entity Framework Core migration for the SQLite store: applying it adds a required integer column
 * to the AiTools table, and reverting it removes the column again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260615144448_2026.2.0-AiToolDefaultMaxWaitTimeout")]
    public partial class AddDefaultMaxWaitTimeoutSecondsToAiTools : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of 30 gives existing rows a value when
            // the column is added.
            migrationBuilder.AddColumn<int>(
                name: "DefaultMaxWaitTimeoutSeconds",
                table: "AiTools",
                type: "INTEGER",
                nullable: false,
                defaultValue: 30);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, and running Up again resets
            // every row to 30.
            migrationBuilder.DropColumn(
                name: "DefaultMaxWaitTimeoutSeconds",
                table: "AiTools");
        }
    }
}
