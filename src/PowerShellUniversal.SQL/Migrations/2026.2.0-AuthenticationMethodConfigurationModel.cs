using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260429162128_2026.2.0-AuthenticationMethodConfigurationModel")]
    public partial class AuthenticationMethodConfigurationModel : Migration
    {
    }
}
