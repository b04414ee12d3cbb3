using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260304152624_2026.1-SourceModule")]
    public partial class SourceModuleMigration : Migration
    {
    }
}
