/*
 * Adds two nullable text columns, ClientCertificate and ClientCertificatePassword, to the
 * AuthenticationMethods table, and drops them again on rollback. Entity Framework Core applies
 * migrations in the order of their Migration attribute ids, which places this one among the
 * context's other migrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260812200044_2026.3.0-PSU411OidcCertificate")]
    public partial class _202630PSU411OidcCertificate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are nullable, so existing rows get null and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "ClientCertificate",
                table: "AuthenticationMethods",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ClientCertificatePassword",
                table: "AuthenticationMethods",
                type: "text",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values stored in them since Up ran.
            migrationBuilder.DropColumn(
                name: "ClientCertificate",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "ClientCertificatePassword",
                table: "AuthenticationMethods");
        }
    }
}
