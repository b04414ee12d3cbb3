/*
 * Registers this migration with Entity Framework Core for PsuDbContext, where the timestamped
 * identifier sets its order among the migrations.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240608210712_JobTableSettings")]
    public partial class JobTableSettings : Migration
    {
        /// <summary>
        /// Does nothing; Entity Framework Core creates migrations through a public parameterless
        /// constructor.
        /// </summary>
        public JobTableSettings()
        {

        }
    }
}
