using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQL;

namespace PowerShellUniversal.SQL.Migrations;

public partial class _202710SecretRevisions : Migration
{
}
