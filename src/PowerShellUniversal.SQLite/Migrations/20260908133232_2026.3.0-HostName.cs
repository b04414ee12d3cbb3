using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddAppsHostNameColumn : Migration
    {
    }
}
