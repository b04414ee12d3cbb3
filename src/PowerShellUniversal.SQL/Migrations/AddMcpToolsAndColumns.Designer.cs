#pragma warning disable 1591

using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class AddMcpToolsAndColumns : Migration
    {
        public AddMcpToolsAndColumns() { }
    }
}
