#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261016122301_2027.1.0-ArchiveJobAfterCompletion")]
    public partial class ArchiveJobAfterCompletion : Migration
    {
    }
}
