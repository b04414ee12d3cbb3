using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260715143358_2026.3.0-McpToolRunTargets")]
    public partial class _202630McpToolRunTargets : Migration
    {
    }
}
