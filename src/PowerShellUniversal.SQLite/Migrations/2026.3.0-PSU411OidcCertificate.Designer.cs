using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PowerShellUniversal;
using PowerShellUniversal.SQLite.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations;

public partial class OidcCertificateMigration
    : Microsoft.EntityFrameworkCore.Migrations.Migration { }
