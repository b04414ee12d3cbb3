using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260812200044_2026.3.0-PSU411OidcCertificate")]
    public partial class _202630PSU411OidcCertificate : Migration
    {
    }
}
