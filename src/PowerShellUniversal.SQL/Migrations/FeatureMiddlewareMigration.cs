/*
 * Adds non-null integer Timeout and Type columns to the PowerShellMiddlewares table, and drops
 * both when the migration is rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
	/// <inheritdoc />
	public partial class FeatureMiddlewareMigration : Migration
	{
		/// <inheritdoc />
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// Because the column is non-nullable, each existing row is filled with 30.
			migrationBuilder.AddColumn<int>(
				name: "Timeout",
				table: "PowerShellMiddlewares",
				type: "int",
				nullable: false,
				defaultValue: 30);

			// Existing rows receive 0 here.
			migrationBuilder.AddColumn<int>(
				name: "Type",
				table: "PowerShellMiddlewares",
				type: "int",
				nullable: false,
				defaultValue: 0);
		}

		/// <inheritdoc />
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Dropping discards stored values, so reapplying Up restores only the defaults.
			migrationBuilder.DropColumn(
				name: "Timeout",
				table: "PowerShellMiddlewares");

			migrationBuilder.DropColumn(
				name: "Type",
				table: "PowerShellMiddlewares");
		}
	}
}
