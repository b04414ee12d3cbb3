using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#region PowerShellUniversal.SQLite.Migrations/20260403161852_2026.2-AiTools
/// <inheritdoc />
#nullable disable
namespace PowerShellUniversal.SQLite.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20260403161852_2026.2-AiTools")]
public partial class _20262AiTools : Migration
{
}
#endregion
