using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;
#nullable disable

namespace PowerShellUniversal.SQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20240913201400_5.0.7")]
public partial class AddJobOutputIndexes : Migration
{
}
