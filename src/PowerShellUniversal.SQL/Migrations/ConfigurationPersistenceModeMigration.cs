using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    public partial class ConfigurationPersistenceModeMigration : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
