using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261002150657_2027.1.0-PausedOneTimeSchedules")]
    public partial class PausedOneTimeSchedules : Migration
    {
    }
}
