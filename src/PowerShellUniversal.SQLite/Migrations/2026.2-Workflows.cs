using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PowerShellUniversal;

namespace PowerShellUniversal.SQLite.Migrations;

/// <inheritdoc />
[DbContext(typeof(PsuDbContext))]
[Migration("20260226085506_2026.2-Workflows")]
public partial class _20262Workflows : Migration
{
}
