using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260427172007_2026.2.0-AiAgentCustomProvider")]
    public partial class AiAgentCustomProvider : Migration
    {
    }
}
