/*
 * An Entity Framework Core migration for the PostgreSQL context: Up adds a nullable text Section
 * column to JobOutput and three container-related columns to ExecutionEnvironments, and Down drops
 * the same four columns. The ID in the Migration attribute sets where this migration falls among
 * the context's other migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260806154535_2026.3.0-ContainerJobOutputSections")]
    public partial class _202630ContainerJobOutputSections : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist in JobOutput need no value and read as null
            // after the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "Section",
                table: "JobOutput",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ContainerImageTag",
                table: "ExecutionEnvironments",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ContainerImageUrl",
                table: "ExecutionEnvironments",
                type: "text",
                nullable: true);

            // The column is NOT NULL, so existing rows need the false default; without it
            // PostgreSQL rejects the new column on a table that already has rows.
            migrationBuilder.AddColumn<bool>(
                name: "ContainerPull",
                table: "ExecutionEnvironments",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever it holds, so reverting loses data written to
            // these four columns.
            migrationBuilder.DropColumn(
                name: "Section",
                table: "JobOutput");

            migrationBuilder.DropColumn(
                name: "ContainerImageTag",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "ContainerImageUrl",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "ContainerPull",
                table: "ExecutionEnvironments");
        }
    }
}
