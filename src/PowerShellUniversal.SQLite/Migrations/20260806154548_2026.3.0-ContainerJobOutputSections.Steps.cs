/*
 * Adds four columns through an Entity Framework Core migration against SQLite: a nullable
 * case-insensitive text column Section on JobOutput, and ContainerImageTag, ContainerImageUrl and
 * ContainerPull on ExecutionEnvironments. Down removes exactly the columns Up adds, so the
 * migration can be rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20260806154548_2026.3.0-ContainerJobOutputSections")]
public partial class _202630ContainerJobOutputSections : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing output rows keep null here; NOCASE makes SQLite compare values in
        // this column without regard to ASCII letter case.
        migrationBuilder.AddColumn<string>(
            name: "Section",
            table: "JobOutput",
            type: "TEXT",
            nullable: true,
            collation: "NOCASE");

        migrationBuilder.AddColumn<string>(
            name: "ContainerImageTag",
            table: "ExecutionEnvironments",
            type: "TEXT",
            nullable: true,
            collation: "NOCASE");

        migrationBuilder.AddColumn<string>(
            name: "ContainerImageUrl",
            table: "ExecutionEnvironments",
            type: "TEXT",
            nullable: true,
            collation: "NOCASE");

        // The bool is stored as INTEGER and is not nullable, so defaultValue false fills existing
        // rows with 0 to satisfy the NOT NULL constraint.
        migrationBuilder.AddColumn<bool>(
            name: "ContainerPull",
            table: "ExecutionEnvironments",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping these columns discards any values written to them after Up ran.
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
