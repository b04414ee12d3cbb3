using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class Schedules : Migration
    {
    }
}
