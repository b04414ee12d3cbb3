using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260729135808_2026.3.0-LargeJobOutputGuardrails")]
    public partial class _202630LargeJobOutputGuardrails : Migration
    {
    }
}
