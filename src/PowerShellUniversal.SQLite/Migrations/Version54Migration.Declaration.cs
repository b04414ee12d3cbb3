using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;
#nullable disable

namespace PowerShellUniversal.SQLite.Migrations;

public partial class Version54Migration : Migration
{
}
