#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable enable

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class AddPortalColumns : Migration
    {
    }
}
