using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable 1591

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class Version510Migration : Migration
    {
    }
}
