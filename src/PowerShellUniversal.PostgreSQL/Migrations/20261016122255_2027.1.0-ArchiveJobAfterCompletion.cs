using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261016122255_2027.1.0-ArchiveJobAfterCompletion")]
    public partial class _202710ArchiveJobAfterCompletion : Migration
    {
    }
}
