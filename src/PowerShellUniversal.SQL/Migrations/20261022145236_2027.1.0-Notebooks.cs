using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations
{
    public partial class AddNotebooks : Migration
    {
    }
}
