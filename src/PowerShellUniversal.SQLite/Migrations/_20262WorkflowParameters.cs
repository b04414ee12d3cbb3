/*
 * Declares a partial Entity Framework Core migration class with an empty public constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations;

public partial class _20262WorkflowParameters : Migration
{
    /// <summary>
    /// EF Core instantiates migration types through a public parameterless constructor.
    /// </summary>
    public _20262WorkflowParameters()
    {
    }
}
