using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal.SQL;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class DataProtection : Migration
    {
    }
}
