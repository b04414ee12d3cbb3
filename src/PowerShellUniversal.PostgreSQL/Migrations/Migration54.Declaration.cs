using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.Data;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class Migration54 : Migration
    {
    }
}
