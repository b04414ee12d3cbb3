#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
#nullable disable

namespace PowerShellUniversal.SQLite.Migrations {
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240809150655_DataProtection")]
    public partial class DataProtection : Migration {
    }
}
