#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    public partial class AddMcpToolLimitColumns : Migration
    {
     
    }
}
