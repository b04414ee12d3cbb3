/*
 * Gives this EF Core migration partial class a public parameterless constructor that adds no setup
 * of its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations;

public partial class DropChildProcessTablesAndLegacyColumns : Migration
{
    /// <summary>
    /// The body is empty, so construction does only what the Migration base constructor does.
    /// </summary>
    public DropChildProcessTablesAndLegacyColumns()
    {
    }
}
