/*
 * Adds two nullable nvarchar(max) string columns, ClientCertificate and ClientCertificatePassword,
 * to the AuthenticationMethods table, and removes them again on rollback; Entity Framework Core
 * calls Up when applying this migration and Down when reverting it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260812200100_2026.3.0-PSU411OidcCertificate")]
    public partial class _202630PSU411OidcCertificate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null in the new columns and no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "ClientCertificate",
                table: "AuthenticationMethods",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ClientCertificatePassword",
                table: "AuthenticationMethods",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <summary>
        /// Dropping the columns discards any values stored in them, so a later Up starts them
        /// empty.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ClientCertificate",
                table: "AuthenticationMethods");

            migrationBuilder.DropColumn(
                name: "ClientCertificatePassword",
                table: "AuthenticationMethods");
        }
    }
}
