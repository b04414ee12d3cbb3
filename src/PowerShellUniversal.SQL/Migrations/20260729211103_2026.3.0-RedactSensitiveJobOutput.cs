#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260729211103_2026.3.0-RedactSensitiveJobOutput")]
    public partial class _202630RedactSensitiveJobOutput : Migration
    {
    }
}
