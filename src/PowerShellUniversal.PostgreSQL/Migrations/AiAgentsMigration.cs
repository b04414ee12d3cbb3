/*
 * Declares an EF Core migration tied to PsuDbContext through its attributes, with only a
 * constructor defined here.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20260310195458_2026.2-AiAgents")]
public partial class AiAgentsMigration : Migration
{
    /// <summary>
    /// EF Core creates migration classes by reflection, which needs a public parameterless
    /// constructor.
    /// </summary>
    public AiAgentsMigration() { }
}
