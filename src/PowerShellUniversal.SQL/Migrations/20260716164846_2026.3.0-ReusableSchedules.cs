using PowerShellUniversal.SQL;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260716164846_2026.3.0-ReusableSchedules")]
    public partial class ReusableSchedulesMigration : Migration
    {
    }
}
