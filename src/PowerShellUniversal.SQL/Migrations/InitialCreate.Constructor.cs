/*
 * Gives the partial InitialCreate migration class an explicit parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// The body is empty, so the base Migration constructor does all setup.
        /// </summary>
        public InitialCreate()
        {
        }
    }
}
