/*
 * Binds this migration to PsuDbContext and gives it the identifier that Entity Framework Core uses
 * to find it and to order it among other migrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20261019170515_2027.1.0-PtyTerminals")]
    public partial class AddPtyTerminals : Migration
    {
        /// <summary>
        /// Does nothing beyond the base Migration constructor.
        /// </summary>
        public AddPtyTerminals()
        {
        }
    }
}
