/*
 * Registers an Entity Framework Core migration for PsuDbContext, and the Migration attribute's
 * identifier sets where it falls in the ordered migration history.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.SqlServer.Metadata;

#nullable disable
namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20241112172531_5.0.16.1")]
    public partial class AddLicenseOnline : Migration
    {
        /// <summary>
        /// EF Core creates migration classes through a parameterless constructor, so this one must
        /// stay public.
        /// </summary>
        public AddLicenseOnline()
        {
        }
    }
}
