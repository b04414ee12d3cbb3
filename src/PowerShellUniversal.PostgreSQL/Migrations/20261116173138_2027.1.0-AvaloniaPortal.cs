/*
 * Declares an Entity Framework Core migration class with an empty parameterless constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations;

public partial class AvaloniaPortalMigration : Migration
{
    public AvaloniaPortalMigration()
    {
    }
}
