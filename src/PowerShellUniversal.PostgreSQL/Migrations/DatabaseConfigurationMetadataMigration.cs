using Microsoft.EntityFrameworkCore.Migrations; 

namespace PowerShellUniversal.PostgreSQL.Migrations; 

public partial class DatabaseConfigurationMetadataMigration : Migration 
{ 
}
