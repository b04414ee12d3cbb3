using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PowerShellUniversal.SQL;
#nullable disable
namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240725154007_AppTokenLifespan")]
    public partial class AppTokenLifespan : Migration
    {
    }
}
