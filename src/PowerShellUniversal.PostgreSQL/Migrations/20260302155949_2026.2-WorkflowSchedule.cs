using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20260302155949_2026.2-WorkflowSchedule")]
public partial class WorkflowScheduleMigration : Migration
{
}
