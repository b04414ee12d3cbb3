using NpgsqlTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace PowerShellUniversal.PostgreSQL.Migrations;

internal partial class PsuDbContextModelSnapshot : ModelSnapshot
{
}
