/*
 * Entity Framework Core migration for the SQLite PsuDbContext that adds a non-nullable boolean
 * ArchiveJobAfterCompletion column to the Triggers, Scripts, Schedules and Job tables, and removes
 * those same four columns when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable
namespace PowerShellUniversal.SQLite.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20261016122101_2027.1.0-ArchiveJobAfterCompletion")]
public partial class ArchiveJobAfterCompletion : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite stores booleans as INTEGER, and the false default fills rows that already exist
        // so the NOT NULL constraint holds when the column is added to a table with data.
        migrationBuilder.AddColumn<bool>(
            name: "ArchiveJobAfterCompletion",
            table: "Triggers",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "ArchiveJobAfterCompletion",
            table: "Scripts",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "ArchiveJobAfterCompletion",
            table: "Schedules",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "ArchiveJobAfterCompletion",
            table: "Job",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }

    /// <summary>
    /// Drops the four columns added by Up, returning the schema to its prior shape; any values
    /// stored in them are lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "ArchiveJobAfterCompletion",
            table: "Triggers");

        migrationBuilder.DropColumn(
            name: "ArchiveJobAfterCompletion",
            table: "Scripts");

        migrationBuilder.DropColumn(
            name: "ArchiveJobAfterCompletion",
            table: "Schedules");

        migrationBuilder.DropColumn(
            name: "ArchiveJobAfterCompletion",
            table: "Job");
    }
}
