using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.Context;
using PowerShellUniversal.Functions;
using PowerShellUniversal.Repositories;
using PowerShellUniversal.Settings;
using PowerShellUniversal.SignalR;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class Init : Migration
    {
    }
}
