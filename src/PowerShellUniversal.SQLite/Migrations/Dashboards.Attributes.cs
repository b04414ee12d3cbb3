/*
 * Ties the Dashboards migration to PsuDbContext; Entity Framework Core finds it by these
 * attributes and orders it by its timestamped id.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

namespace PowerShellUniversal.SQLite.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20240327152924_Dashboards")]
public partial class Dashboards : Migration
{
    /// <summary>
    /// Entity Framework Core creates migrations through a parameterless constructor.
    /// </summary>
    public Dashboards() { }
}
