/*
 * Adds two nullable, case-insensitive text columns to the SQLite AuthenticationMethods table when
 * the migration is applied, and drops them again when it is rolled back, so Up and Down mirror
 * each other.
 */
#pragma warning disable 108

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PsuDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260812200114_2026.3.0-PSU411OidcCertificate")]
    public partial class OidcCertificateMigration : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows take NULL and no default value is needed; the NOCASE
            // collation makes SQLite compare this column case-insensitively.
            migrationBuilder.AddColumn<string>(
                name: "ClientCertificate",
                table: "AuthenticationMethods",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");

            // Uses the same type, nullability and collation as ClientCertificate.
            migrationBuilder.AddColumn<string>(
                name: "ClientCertificatePassword",
                table: "AuthenticationMethods",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column and any value stored in it.
            migrationBuilder.DropColumn(
                name: "ClientCertificate",
                table: "AuthenticationMethods");

            // Removes the second column added in Up.
            migrationBuilder.DropColumn(
                name: "ClientCertificatePassword",
                table: "AuthenticationMethods");
        }
    }
}
