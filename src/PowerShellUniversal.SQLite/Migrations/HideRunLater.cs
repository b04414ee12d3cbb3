/*
 * Declares an Entity Framework Core migration whose shown code holds only an empty constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations;

/// <inheritdoc />
public partial class HideRunLater : Migration
{
    /// <summary>
    /// Takes no arguments and runs no setup.
    /// </summary>
    public HideRunLater()
    {
    }
}
