using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class AddPortalColumns : Migration
    {
    }
}
