#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable IDE1006 // Naming Styles

namespace PowerShellUniversal.SQL.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PowerShellUniversal.SQL.PsuDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261119180046_2027.1.0-ConfigurationPersistenceMode")]
    public partial class ConfigurationPersistenceModeMigration : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
            => migrationBuilder.AddColumn<string>(
                name: "ConfigurationPersistence",
                table: "SystemSettings",
                type: "nvarchar(max)",
                nullable: true);

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
            => migrationBuilder.DropColumn(
                name: "ConfigurationPersistence",
                table: "SystemSettings");
    }
}
