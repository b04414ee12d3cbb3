using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240326213432_Settings")]
    public partial class Settings : Migration
    {
    }
}
