using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260424163126_2026.2.0-AiAgentRoles")]
    public partial class AddAiAgentRoles : Migration
    {
    }
}
