/*
 * Gives the partial migration class an empty public parameterless constructor, which Entity
 * Framework Core's migrations tooling can use to create instances.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class ConfigurationPersistenceModeMigration : Migration
    {
        /// <summary>
        /// The body is empty, so only the base Migration constructor runs.
        /// </summary>
        public ConfigurationPersistenceModeMigration()
        {
        }
    }
}
