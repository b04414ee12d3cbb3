using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20240702121713_PortalPages")]
public partial class PortalPages : Migration
{
}
