/*
 * Gives the AddAvailableInChatColumn migration a public parameterless constructor with an empty
 * body.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class AddAvailableInChatColumn : Migration
    {
        /// <summary>
        /// Adds no setup of its own beyond the base Migration constructor.
        /// </summary>
        public AddAvailableInChatColumn()
        {
        }
    }
}
