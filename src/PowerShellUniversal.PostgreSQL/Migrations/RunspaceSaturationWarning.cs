using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class RunspaceSaturationWarning : Migration
    {
    }
}
