using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260428204517_2026.2.0-NotificationTargetUrl")]
    public partial class _202620NotificationTargetUrl : Migration
    {
    }
}
