using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal.PostgreSQL.Models;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class RunspaceSaturationWarning : Migration
    {
    }
}
