using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

namespace PowerShellUniversal.SQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("202506191729_2025.1.0-Schemas")]
public partial class _202510_2025_1_0_Schemas : Migration
{
}
