using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace PowerShellUniversal.SQLite.Migrations {
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240804131614_ParameterSets")]
    public partial class ParameterSets : Migration {
    }
}
