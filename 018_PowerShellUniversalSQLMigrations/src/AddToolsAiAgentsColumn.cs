#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.Database;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class AddToolsAiAgentsColumn : Migration
    {
    }
}
