/*
 * Defines an Entity Framework Core migration with a parameterless constructor.
 */
namespace PowerShellUniversal.PostgreSQL.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

public partial class _202620MaintenanceBannerSettings : Migration
{
    /// <summary>
    /// Constructs the migration without doing any setup.
    /// </summary>
    public _202620MaintenanceBannerSettings()
    {
    }
}
