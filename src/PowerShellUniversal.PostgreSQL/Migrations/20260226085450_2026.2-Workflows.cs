using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using PowerShellUniversal.PostgreSQL;
#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class AddWorkflows : Migration
    {
    }
}
