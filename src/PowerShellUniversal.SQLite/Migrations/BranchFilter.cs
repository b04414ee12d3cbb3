/*
 * Adds a nullable TEXT column named AvailableInBranch to the Scripts, Endpoints, BlazorPages and
 * Apps tables, and Down removes those same four columns again. EF Core applies Up when migrating
 * forward past this migration and Down when rolling back below it, ordering it among the other
 * migrations by the identifier in the Migration attribute and tying it to PsuDbContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240601182745_BranchFilter")]
    public partial class BranchFilter : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, rows that already exist get NULL,
            // so the column can be added to tables that already hold data.
            migrationBuilder.AddColumn<string>(
                name: "AvailableInBranch",
                table: "Scripts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AvailableInBranch",
                table: "Endpoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AvailableInBranch",
                table: "BlazorPages",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AvailableInBranch",
                table: "Apps",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any branch values stored in them, so a rollback
            // cannot be undone by running Up again.
            migrationBuilder.DropColumn(
                name: "AvailableInBranch",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "AvailableInBranch",
                table: "Endpoints");

            migrationBuilder.DropColumn(
                name: "AvailableInBranch",
                table: "BlazorPages");

            migrationBuilder.DropColumn(
                name: "AvailableInBranch",
                table: "Apps");
        }
    }
}
