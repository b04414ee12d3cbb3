/*
 * Declares an Entity Framework Core migration class as partial, with an empty public constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class _202610AddGitEnvironmentVariablesSetting : Migration
    {
        /// <summary>
        /// The constructor does no setup beyond the base Migration constructor.
        /// </summary>
        public _202610AddGitEnvironmentVariablesSetting()
        {
        }
    }
}
