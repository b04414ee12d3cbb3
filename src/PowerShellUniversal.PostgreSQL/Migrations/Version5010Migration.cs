using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
	[DbContext(typeof(PsuDbContext))]
    [Migration("20241001200148_5.0.10")]
    public partial class Version5010Migration : Migration
    {
    }
}
