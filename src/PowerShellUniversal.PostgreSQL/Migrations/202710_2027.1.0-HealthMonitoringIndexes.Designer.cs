using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PowerShellUniversal.PostgreSQL;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class _202710HealthMonitoringIndexes : Migration
    {
    }
}
