#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations;

/// <inheritdoc />
[DbContext(typeof(PsuDbContext))]
[Migration("20261019153817_2027.1.0-CacheSize")]
public partial class AddDataItemSize : Migration
{
}
