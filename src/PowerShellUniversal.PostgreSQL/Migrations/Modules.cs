    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using PowerShellUniversal.PostgreSQL;

    #nullable disable

    namespace PowerShellUniversal.PostgreSQL.Migrations
    {
        [DbContext(typeof(PsuDbContext))]
        [Migration("20240403201209_Modules")]
        public partial class Modules : Migration
        {
        }
    }
