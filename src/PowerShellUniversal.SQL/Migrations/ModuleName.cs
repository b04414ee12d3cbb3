/*
 * Schema migration that adds a nullable nvarchar(max) column named Module to eleven tables
 * (Triggers, Terminals, Tags, Settings, Schedules, Roles, PublishedFolders, PortalComponents,
 * Licenses, ExecutionEnvironments, EndpointDocumentation) and makes the Name column of Scripts
 * nullable. Down reverses both changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20240712132031_ModuleName")]
public partial class ModuleName: Migration
{
	/// <summary>
	/// Each AddColumn call takes the column name first and the table second.
	/// </summary>
	protected override void Up(MigrationBuilder migrationBuilder)
	{
		// The new columns are nullable, so existing rows get null and need no default value.
		migrationBuilder.AddColumn<string>("Module", "Triggers", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "Terminals", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "Tags", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "Settings", "nvarchar(max)", nullable: true);
		// Name on Scripts changes from required to nullable. oldClrType and oldType record the
		// prior definition so the change can be reversed.
		migrationBuilder.AlterColumn<string>("Name", "Scripts", "nvarchar(max)", nullable: true, oldClrType: typeof(string), oldType: "nvarchar(max)");
		migrationBuilder.AddColumn<string>("Module", "Schedules", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "Roles", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "PublishedFolders", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "PortalComponents", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "Licenses", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "ExecutionEnvironments", "nvarchar(max)", nullable: true);
		migrationBuilder.AddColumn<string>("Module", "EndpointDocumentation", "nvarchar(max)", nullable: true);
	}

	/// <summary>
	/// Removes every Module column that Up added, including its data.
	/// </summary>
	protected override void Down(MigrationBuilder migrationBuilder)
	{
		migrationBuilder.DropColumn("Module", "Triggers");
		migrationBuilder.DropColumn("Module", "Terminals");
		migrationBuilder.DropColumn("Module", "Tags");
		migrationBuilder.DropColumn("Module", "Settings");
		migrationBuilder.DropColumn("Module", "Schedules");
		migrationBuilder.DropColumn("Module", "Roles");
		migrationBuilder.DropColumn("Module", "PublishedFolders");
		migrationBuilder.DropColumn("Module", "PortalComponents");
		migrationBuilder.DropColumn("Module", "Licenses");
		migrationBuilder.DropColumn("Module", "ExecutionEnvironments");
		migrationBuilder.DropColumn("Module", "EndpointDocumentation");
		// Makes Scripts.Name required again and gives it an empty-string default, the reverse of
		// the Up change.
		migrationBuilder.AlterColumn<string>("Name", "Scripts", "nvarchar(max)", nullable: false, defaultValue: "", oldClrType: typeof(string), oldType: "nvarchar(max)", oldNullable: true);
	}
}
