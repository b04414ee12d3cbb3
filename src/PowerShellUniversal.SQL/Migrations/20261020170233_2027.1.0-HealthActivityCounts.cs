using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261020170233_2027.1.0-HealthActivityCounts")]
    public partial class _202710HealthActivityCounts : Migration
    {
    }
}
