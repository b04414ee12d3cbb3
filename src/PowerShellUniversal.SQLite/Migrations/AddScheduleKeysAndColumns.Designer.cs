#pragma warning disable format
#pragma warning disable IDE0215
namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class AddScheduleKeysAndColumns : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
