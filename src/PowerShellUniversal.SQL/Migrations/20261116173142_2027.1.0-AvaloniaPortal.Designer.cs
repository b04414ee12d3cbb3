using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class AddAvaloniaPortalColumns : Migration
    {
    }
}
