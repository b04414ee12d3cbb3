using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260318200936_2026.2-WorkflowParameters")]
    public partial class WorkflowParametersMigration : Migration
    {
    }
}
