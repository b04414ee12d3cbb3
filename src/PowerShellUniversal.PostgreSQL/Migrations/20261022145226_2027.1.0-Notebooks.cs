using PowerShellUniversal.PostgreSQL;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.NameTranslation;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class AddNotebooks : Migration
    {

    }
}
