/*
 * Declares an Entity Framework Core migration tied to PsuDbContext through its attributes, which
 * identify it by the given migration id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261008131029_2027.1.0-DatabaseInitialization")]
    public partial class DatabaseInitialization : Migration
    {
        /// <summary>
        /// Does no work of its own.
        /// </summary>
        public DatabaseInitialization()
        {
        }
    }
}
