/*
 * Declares an Entity Framework Core migration class for the SQLite provider that needs no setup
 * when created.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class Version5016Migration : Migration
    {
        /// <summary>
        /// Empty parameterless constructor; creating the migration runs no code of its own.
        /// </summary>
        public Version5016Migration()
        {
        }
    }
}
