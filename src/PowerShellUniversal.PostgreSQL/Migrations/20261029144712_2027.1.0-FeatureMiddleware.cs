using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261029144712_2027.1.0-FeatureMiddleware")]
    public partial class _202710FeatureMiddleware : Migration
    {
    }
}
