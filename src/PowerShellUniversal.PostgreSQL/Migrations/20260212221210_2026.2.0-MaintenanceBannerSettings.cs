/*
 * Adds six maintenance banner columns to the PostgreSQL Settings table through an Entity Framework
 * Core migration. Up adds two boolean switches and four optional text fields, and Down drops the
 * same six columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20260212221210_2026.2.0-MaintenanceBannerSettings")]
public partial class _202620MaintenanceBannerSettings : Migration
{
   protected override void Up(MigrationBuilder migrationBuilder)
   {
      // The column is non-nullable, so existing rows need a default; false leaves the admin
      // console banner off until it is set.
      migrationBuilder.AddColumn<bool>(
          name: "MaintenanceBannerAdminConsoleEnabled",
          table: "Settings",
          type: "boolean",
          nullable: false,
          defaultValue: false);

      // The text columns are nullable with no default, so existing rows read back null for link,
      // link text, message and title.
      migrationBuilder.AddColumn<string>(
          name: "MaintenanceBannerLink",
          table: "Settings",
          type: "text",
          nullable: true);

      migrationBuilder.AddColumn<string>(
          name: "MaintenanceBannerLinkText",
          table: "Settings",
          type: "text",
          nullable: true);

      migrationBuilder.AddColumn<string>(
          name: "MaintenanceBannerMessage",
          table: "Settings",
          type: "text",
          nullable: true);

      // Like the admin console flag, the portal flag defaults to false, so neither banner shows
      // after upgrading.
      migrationBuilder.AddColumn<bool>(
          name: "MaintenanceBannerPortalEnabled",
          table: "Settings",
          type: "boolean",
          nullable: false,
          defaultValue: false);

      migrationBuilder.AddColumn<string>(
          name: "MaintenanceBannerTitle",
          table: "Settings",
          type: "text",
          nullable: true);
   }

   /// <summary>
   /// Dropping the columns discards any banner values saved in them.
   /// </summary>
   protected override void Down(MigrationBuilder migrationBuilder)
   {
      migrationBuilder.DropColumn(
          name: "MaintenanceBannerAdminConsoleEnabled",
          table: "Settings");

      migrationBuilder.DropColumn(
          name: "MaintenanceBannerLink",
          table: "Settings");

      migrationBuilder.DropColumn(
          name: "MaintenanceBannerLinkText",
          table: "Settings");

      migrationBuilder.DropColumn(
          name: "MaintenanceBannerMessage",
          table: "Settings");

      migrationBuilder.DropColumn(
          name: "MaintenanceBannerPortalEnabled",
          table: "Settings");

      migrationBuilder.DropColumn(
          name: "MaintenanceBannerTitle",
          table: "Settings");
   }
}
