using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

#nullable disable

[DbContext(typeof(PsuDbContext))]
[Migration("20260318200943_2026.2-WorkflowParameters")]
/// <inheritdoc />
public partial class WorkflowParametersMigration : Migration
{
}
