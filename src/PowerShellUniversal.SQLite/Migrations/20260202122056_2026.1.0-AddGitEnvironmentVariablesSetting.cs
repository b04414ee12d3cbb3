using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260202122056_2026.1.0-AddGitEnvironmentVariablesSetting")]
    public partial class _202610AddGitEnvironmentVariablesSetting : Migration
    {
    }
}
