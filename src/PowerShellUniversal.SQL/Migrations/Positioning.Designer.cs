using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240712170122_Positioning")]
    public partial class Positioning : Migration
    {
    }
}
