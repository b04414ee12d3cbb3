/*
 * Gives this Entity Framework Core migration a public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

namespace PowerShellUniversal.SQLite.Migrations;

public partial class AddConfigurationPersistenceMode : Migration
{
    /// <summary>
    /// Empty body, so only the base Migration constructor runs.
    /// </summary>
    public AddConfigurationPersistenceMode()
    {
    }
}
