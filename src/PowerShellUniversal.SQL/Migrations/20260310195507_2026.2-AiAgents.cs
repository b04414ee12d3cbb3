#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class _20262AiAgents : Migration
    {
    }
}
