/*
 * Registers the PortalTitle migration with PsuDbContext, whose timestamped id orders it among
 * other migrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240516191351_PortalTitle")]
    public partial class PortalTitle : Migration
    {
        /// <summary>
        /// Empty public parameterless constructor, which EF Core uses to create the migration.
        /// </summary>
        public PortalTitle()
        {
        }
    }
}
