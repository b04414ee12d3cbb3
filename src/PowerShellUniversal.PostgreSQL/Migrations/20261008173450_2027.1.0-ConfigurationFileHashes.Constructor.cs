/*
 * Gives this Entity Framework Core migration a public parameterless constructor whose body is
 * empty.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class AddContentHashToConfigurationFiles : Migration
    {
        public AddContentHashToConfigurationFiles()
        {
        }
    }
}
