using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260615144431_2026.2.0-AiToolDefaultMaxWaitTimeout")]
    public partial class _202620AiToolDefaultMaxWaitTimeout : Migration
    {
    }
}
