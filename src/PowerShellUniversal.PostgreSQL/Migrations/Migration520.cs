/*
 * An Entity Framework Core migration that moves the PostgreSQL schema for PsuDbContext forward
 * with Up and back with Down. Up renames one Modules column, adds columns to nine existing tables
 * and creates the SystemSettings table. Down undoes those steps in roughly reverse order: it drops
 * the new table first and restores the renamed column last. The Migration attribute's id is what
 * EF Core uses to order this migration against the others and to record whether it has been
 * applied.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20250109185736_5.2.0")]
    public partial class Migration520 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename keeps the values already stored in the column, which dropping it and adding
            // a new one would lose; Down renames it back, so the data survives a round trip.
            migrationBuilder.RenameColumn(
                name: "ExtensionFeatures",
                table: "Modules",
                newName: "Dependencies");

            // This column and every other nullable column added here has no default, so rows that
            // already exist get NULL and code reading them must accept null.
            migrationBuilder.AddColumn<int>(
                name: "ApiSecurityModel",
                table: "Settings",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DefaultRunOn",
                table: "Settings",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FolderPath",
                table: "Scripts",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReadPermission",
                table: "Scripts",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Resource",
                table: "Scripts",
                type: "text",
                nullable: true);

            // PostgreSQL cannot add a NOT NULL column to a table that has rows unless a value is
            // supplied; defaultValue false fills every existing Modules row, and the same holds
            // for Loaded below.
            migrationBuilder.AddColumn<bool>(
                name: "Licensed",
                table: "Modules",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "Loaded",
                table: "Modules",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ComputerName",
                table: "Licenses",
                type: "text",
                nullable: true);

            // Job receives the same ReadPermission and Resource text pair that Scripts received
            // above.
            migrationBuilder.AddColumn<string>(
                name: "ReadPermission",
                table: "Job",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Resource",
                table: "Job",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Name",
                table: "GitSettings",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "GitBranch",
                table: "Computer",
                type: "text",
                nullable: true);

            // This is a plain text column on Computer; no foreign key to the GitSettings table is
            // declared, so nothing ties the two together.
            migrationBuilder.AddColumn<string>(
                name: "GitSettings",
                table: "Computer",
                type: "text",
                nullable: true);

            // Like the boolean columns, this NOT NULL column needs a default; existing Branding
            // rows get 0.
            migrationBuilder.AddColumn<int>(
                name: "LoginPageTheme",
                table: "Branding",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // IdentityByDefaultColumn makes PostgreSQL generate Id when an insert leaves it out,
            // while still accepting an explicit value.
            migrationBuilder.CreateTable(
                name: "SystemSettings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // EF Core refers to this constraint by its name when it later alters or drops
                    // the key.
                    table.PrimaryKey("PK_SystemSettings", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down starts by dropping the table created last in Up; every row in it is lost.
            migrationBuilder.DropTable(
                name: "SystemSettings");

            // Dropping columns throws away their data, so reverting and then reapplying leaves
            // them NULL or at their defaults.
            migrationBuilder.DropColumn(
                name: "ApiSecurityModel",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "DefaultRunOn",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "FolderPath",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "ReadPermission",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "Resource",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "Licensed",
                table: "Modules");

            migrationBuilder.DropColumn(
                name: "Loaded",
                table: "Modules");

            migrationBuilder.DropColumn(
                name: "ComputerName",
                table: "Licenses");

            migrationBuilder.DropColumn(
                name: "ReadPermission",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "Resource",
                table: "Job");

            migrationBuilder.DropColumn(
                name: "Name",
                table: "GitSettings");

            migrationBuilder.DropColumn(
                name: "GitBranch",
                table: "Computer");

            migrationBuilder.DropColumn(
                name: "GitSettings",
                table: "Computer");

            migrationBuilder.DropColumn(
                name: "LoginPageTheme",
                table: "Branding");

            // The rename back is left until last, which mirrors the rename that Up performs first;
            // the stored values are kept.
            migrationBuilder.RenameColumn(
                name: "Dependencies",
                table: "Modules",
                newName: "ExtensionFeatures");
        }
    }
}
