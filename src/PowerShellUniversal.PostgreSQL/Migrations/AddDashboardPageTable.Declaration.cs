using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PowerShellUniversal.PostgreSQL;

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class AddDashboardPageTable : Migration
    {
    }
}
