using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

namespace PowerShellUniversal.SQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("202506291313_2025.1.0-SqlManagedIdentity")]
public partial class _202506291313_202510_SqlManagedIdentity : Migration
{
}
