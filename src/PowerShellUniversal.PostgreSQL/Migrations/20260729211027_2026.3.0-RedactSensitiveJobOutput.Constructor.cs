/*
 * Gives this partial Entity Framework Core migration class a public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PowerShellUniversal.PostgreSQL;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    using PowerShellUniversal.PostgreSQL;

    public partial class _202630RedactSensitiveJobOutput : Migration
    {
        /// <summary>
        /// The empty body leaves all setup to the base Migration constructor.
        /// </summary>
        public _202630RedactSensitiveJobOutput()
        {
        }
    }
}
