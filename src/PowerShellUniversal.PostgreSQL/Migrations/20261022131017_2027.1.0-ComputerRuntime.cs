/*
 * Declares an EF Core migration bound to PsuDbContext; EF Core finds it by its attributes and
 * orders it among migrations by the timestamp prefix of its id.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext( typeof( PsuDbContext ) )]
    [Migration( "20261022131017_2027.1.0-ComputerRuntime" )]
    public partial class ComputerRuntimeMigration : Migration
    {
        /// <summary>
        /// Parameterless and empty, so EF Core can create the migration itself.
        /// </summary>
        public ComputerRuntimeMigration()
        {
        }
    }
}
