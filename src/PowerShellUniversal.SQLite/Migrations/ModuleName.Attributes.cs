#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations;

/// <inheritdoc />
[DbContext(typeof(PsuDbContext))]
[Migration("20240712132038_ModuleName")]
public partial class ModuleName : Migration
{
}
