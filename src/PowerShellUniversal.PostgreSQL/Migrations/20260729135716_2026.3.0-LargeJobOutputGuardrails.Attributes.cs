/*
 * Binds this migration to PsuDbContext and registers its ID, whose timestamp prefix sets its place
 * in EF Core's migration order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260729135716_2026.3.0-LargeJobOutputGuardrails")]
    public partial class _202630LargeJobOutputGuardrails : Migration
    {
        /// <summary>
        /// EF Core needs a public parameterless constructor to create the migration.
        /// </summary>
        public _202630LargeJobOutputGuardrails()
        {
        }
    }
}
