using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260615144448_2026.2.0-AiToolDefaultMaxWaitTimeout")]
    public partial class AddDefaultMaxWaitTimeoutSecondsToAiTools : Migration
    {
        public AddDefaultMaxWaitTimeoutSecondsToAiTools()
        {
        }
    }
}
