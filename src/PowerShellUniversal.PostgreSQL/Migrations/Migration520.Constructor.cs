/*
 * Gives the partial EF Core migration class Migration520 an explicit public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    public partial class Migration520 : Migration
    {
        /// <summary>
        /// The body is empty, so construction only runs the base Migration constructor.
        /// </summary>
        public Migration520()
        {
        }
    }
}
