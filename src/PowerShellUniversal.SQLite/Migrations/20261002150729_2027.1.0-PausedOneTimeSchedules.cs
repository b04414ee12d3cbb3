using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261002150729_2027.1.0-PausedOneTimeSchedules")]
    public partial class PausedOneTimeSchedulesMigration : Migration
    {
    }
}
