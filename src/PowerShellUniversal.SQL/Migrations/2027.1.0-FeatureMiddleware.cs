/*
 * Registers an Entity Framework Core migration for PsuDbContext, placed in the migration order by
 * its timestamped Migration id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;
#pragma warning disable 1591, 8981

namespace PowerShellUniversal.SQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261029144719_2027.1.0-FeatureMiddleware")]
    public partial class FeatureMiddlewareMigration : Migration
    {

        /// <summary>
        /// EF Core creates migrations through a public parameterless constructor.
        /// </summary>
        public FeatureMiddlewareMigration()
        {
        }
    }
}
