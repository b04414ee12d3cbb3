using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal;

#nullable disable

/// <inheritdoc />
[DbContext(typeof(PsuDbContext))]
[Migration("20260930171025_2027.1.0-AppTokenCacheDuration")]
public partial class AppTokenCacheDuration : Migration
{

}
