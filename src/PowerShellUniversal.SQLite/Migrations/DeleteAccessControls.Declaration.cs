using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class DeleteAccessControls : Migration
    {
    }
}
