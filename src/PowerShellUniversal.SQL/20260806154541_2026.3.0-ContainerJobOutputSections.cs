/*
 * An Entity Framework Core migration whose Up adds a nullable Section column to JobOutput and
 * three container columns to ExecutionEnvironments, while Down drops the same four columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

#nullable disable

/// <inheritdoc />
[DbContext(typeof(PsuDbContext))]
[Migration("20260806154541_2026.3.0-ContainerJobOutputSections")]
public partial class ContainerJobOutputSections : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so existing job output rows read as null after the upgrade.
        migrationBuilder.AddColumn<string>(
            name: "Section",
            table: "JobOutput",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ContainerImageTag",
            table: "ExecutionEnvironments",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ContainerImageUrl",
            table: "ExecutionEnvironments",
            type: "nvarchar(max)",
            nullable: true);

        // This is the only non-nullable column here, so it needs a default of false to fill rows
        // already present in ExecutionEnvironments.
        migrationBuilder.AddColumn<bool>(
            name: "ContainerPull",
            table: "ExecutionEnvironments",
            type: "bit",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping these columns discards their stored values, and reapplying Up brings them back
        // empty, with ContainerPull reset to false.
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
