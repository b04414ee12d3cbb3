using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260723193339_2026.3.0-MultiPwsh")]
    public partial class MultiPwshMigration : Migration
    {
    }
}
