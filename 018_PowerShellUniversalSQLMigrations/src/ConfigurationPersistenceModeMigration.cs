using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261119180046_2027.1.0-ConfigurationPersistenceMode")]
    [DbContext(typeof(PsuDbContext))]
    public partial class ConfigurationPersistenceModeMigration : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
