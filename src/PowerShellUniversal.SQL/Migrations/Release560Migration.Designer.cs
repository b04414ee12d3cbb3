using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal.SQL;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20250702150417_5.6.0")]
    public partial class Release560Migration : Migration
    {
    }
}
