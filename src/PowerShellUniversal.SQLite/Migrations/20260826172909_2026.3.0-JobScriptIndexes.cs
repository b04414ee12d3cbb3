/*
 * Declares an Entity Framework Core migration for the SQLite PsuDbContext, identified by the
 * Migration attribute's id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260826174253_2026.3.0-JobScriptIndexes")]
    public partial class _202630JobScriptIndexes : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a parameterless constructor when it applies them.
        /// </summary>
        public _202630JobScriptIndexes() { }
    }
}
