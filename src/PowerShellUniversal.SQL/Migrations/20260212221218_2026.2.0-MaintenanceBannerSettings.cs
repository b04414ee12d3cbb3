using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260212221218_2026.2.0-MaintenanceBannerSettings")]
    public partial class _202620MaintenanceBannerSettings : Migration
    {
    }
}
