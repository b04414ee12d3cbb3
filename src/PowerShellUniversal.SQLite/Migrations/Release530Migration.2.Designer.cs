using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable 1591

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class Release530Migration : Migration
    {
    }
}
#pragma warning restore 1591
