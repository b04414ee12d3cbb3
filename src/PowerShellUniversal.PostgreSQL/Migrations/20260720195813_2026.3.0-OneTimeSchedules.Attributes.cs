using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260720195813_2026.3.0-OneTimeSchedules")]
    public partial class _202630OneTimeSchedules : Migration
    {
    }
}
