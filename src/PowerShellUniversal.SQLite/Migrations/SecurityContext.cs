/*
 * Declares an Entity Framework Core migration class whose parameterless constructor performs no
 * setup.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class SecurityContext : Migration
    {
        public SecurityContext()
        {

        }
    }
}
