/*
 * Registers an EF Core migration for the SQLite context, whose attribute id sets its order among
 * migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240601190350_ScheduleBranches")]
    public partial class ScheduleBranches : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a parameterless constructor, so this one must remain
        /// public.
        /// </summary>
        public ScheduleBranches()
        {
        }
    }
}
