using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260729211138_2026.3.0-RedactSensitiveJobOutput")]
    public partial class RedactSensitiveJobOutputMigration : Migration
    {
    }
}
