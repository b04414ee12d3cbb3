#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(PsuDbContext))]
    [Migration("20261008173913_2027.1.0-ConfigurationFileHashes")]
    public partial class AddConfigurationFileHashes : Migration
    {
    }
}
