/*
 * Entity Framework Core migration that adds nullable RemoteDomainName and RemoteUserName text
 * columns to EventHubConnections and drops them on rollback; the attributes bind it to
 * PsuDbContext and set its place in migration order by its id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20241101144227_5.0.15")]
    public partial class AddEventHubRemoteIdentityColumns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value; NOCASE makes SQLite compare these values
            // without regard to ASCII letter case.
            migrationBuilder.AddColumn<string>(
                name: "RemoteDomainName",
                table: "EventHubConnections",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            migrationBuilder.AddColumn<string>(
                name: "RemoteUserName",
                table: "EventHubConnections",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes any remote identity values already stored.
            migrationBuilder.DropColumn(
                name: "RemoteDomainName",
                table: "EventHubConnections");

            migrationBuilder.DropColumn(
                name: "RemoteUserName",
                table: "EventHubConnections");
        }
    }
}
