#nullable disable

namespace PowerShellUniversal.SQLite.Migrations;

using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class AvaloniaPortalMigration : Migration
{
}
