using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class BranchFilter : Migration
    {
    }
}
