using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations {
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260630180927_2026.3.0-AiAgentChatHistory")]
    public partial class _202630AiAgentChatHistory : Migration {
    }
}
