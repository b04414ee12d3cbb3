/*
 * Schema migration that adds two nullable text columns, RemoteDomainName and RemoteUserName, to
 * EventHubConnections and drops them on rollback; the migrations runner orders it by the
 * identifier in its Migration attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20241101144221_5.0.15")]
    public partial class AddEventHubRemoteCredentials : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows stay valid without needing a default value.
            migrationBuilder.AddColumn<string>(
                name: "RemoteDomainName",
                table: "EventHubConnections",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RemoteUserName",
                table: "EventHubConnections",
                type: "nvarchar(max)",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values already stored in both columns.
            migrationBuilder.DropColumn(
                name: "RemoteDomainName",
                table: "EventHubConnections");

            migrationBuilder.DropColumn(
                name: "RemoteUserName",
                table: "EventHubConnections");
        }
    }
}
