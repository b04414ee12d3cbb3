using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL.Database;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260727170351_2026.3.0-ChatTokenUsage")]
    public partial class _202630ChatTokenUsage : Migration
    {
    }
}
