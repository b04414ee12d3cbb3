/*
 * Applies one Entity Framework Core schema change to the PostgreSQL store and describes how to
 * undo it. Up adds a nullable text column named Module to eleven tables and relaxes Scripts.Name
 * so it accepts null. Down drops those same eleven columns and makes Scripts.Name required again.
 * The migrations runner calls Up when applying the migration and Down when rolling it back, so the
 * two methods must stay mirror images of each other.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class ModuleName : Migration
    {
        /// <summary>
        /// Each added column is nullable with no default, so existing rows simply hold NULL in
        /// Module and the table needs no backfill or data rewrite to accept the change.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Triggers",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Terminals",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Tags",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Settings",
                type: "text",
                nullable: true);

            // Only the nullability of Scripts.Name changes here. The old CLR type and old column
            // type are passed so the generated SQL alters the constraint while keeping the text
            // type unchanged.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Scripts",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Schedules",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Roles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "PublishedFolders",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "PortalComponents",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "Licenses",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "ExecutionEnvironments",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Module",
                table: "EndpointDocumentation",
                type: "text",
                nullable: true);
        }

        /// <summary>
        /// Down reverses every step of Up. Any values written into the Module columns after Up ran
        /// are lost when those columns are dropped.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The eleven drops cover exactly the eleven tables that Up extended. A table added to
            // or removed from Up needs the same edit here, or rollback leaves the schema in a
            // mixed state.
            migrationBuilder.DropColumn(
                name: "Module",
                table: "Triggers");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Terminals");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Settings");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Schedules");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Roles");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "PublishedFolders");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "PortalComponents");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "Licenses");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "ExecutionEnvironments");

            migrationBuilder.DropColumn(
                name: "Module",
                table: "EndpointDocumentation");

            // Making Name non-nullable again needs a default value. The empty-string default is
            // what the column takes when a later insert leaves Name unset.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Scripts",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);
        }
    }
}
