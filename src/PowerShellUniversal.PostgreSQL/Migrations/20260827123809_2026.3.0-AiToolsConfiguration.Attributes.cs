using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL;
#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260827123809_2026.3.0-AiToolsConfiguration")]
    public partial class _202630AiToolsConfiguration : Migration
    {
    }
}
