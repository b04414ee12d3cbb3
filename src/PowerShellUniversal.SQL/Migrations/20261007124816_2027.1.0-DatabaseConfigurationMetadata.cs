using Microsoft.EntityFrameworkCore.Migrations;
namespace PowerShellUniversal.SQL.Migrations
{
    public partial class DatabaseConfigurationMetadataMigration : Migration
    {
    }
}
