using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;

namespace PowerShellUniversal.PostgreSQL.Migrations;

/// <inheritdoc />
[DbContext(typeof(PsuDbContext))]
[Migration("20260826174320_2026.3.0-JobScriptIndexes")]
public partial class _202630JobScriptIndexes : Migration
{
}
