/*
 * Registers an Entity Framework Core migration against PsuDbContext under the attribute's id; the
 * migrations tooling sorts migrations by that id.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261112203057_2027.1.0-DatabaseTranslations")]
    public partial class _202710DatabaseTranslations : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a public parameterless constructor, so keep this one.
        /// </summary>
        public _202710DatabaseTranslations()
        {
        }
    }
}
