using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using PowerShellUniversal.PostgreSQL;
using PowerShellUniversal.PostgreSQL.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class Migration510 : Migration
    {
    }
}
