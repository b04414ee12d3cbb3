/*
 * Declares an Entity Framework Core migration; its shown body holds only an empty constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class Anon : Migration
    {
        /// <summary>
        /// EF Core tooling creates migrations through a public parameterless constructor like this
        /// one.
        /// </summary>
        public Anon()
        {
        }
    }
}
