using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{

    [DbContext(typeof(PsuDbContext))]

    [Migration("20250702150410_5.6.0")]
    public partial class AddSshKeysAndColumns : Migration
    {
    }
}
