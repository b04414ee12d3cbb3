using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations;

[DbContext(typeof(PsuDbContext))]
[Migration("20261016181220_2027.1.0-SecretRevisions")]
public partial class AddVariableSecretRevisions : Migration
{
}
