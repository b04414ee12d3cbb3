using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    /// <summary>
    /// 2026.1 Source Module
    /// </summary>
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260304152618_2026.1-SourceModule")]
    public partial class AddSourceModuleColumns : Migration
    {
    }
}
