namespace PowerShellUniversal.SQLite.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.SQLite;

#nullable disable

[DbContext(typeof(PsuDbContext))]
[Migration("20260617192807_2026.3.0")]
public partial class AddAvailableInChatToAiAgents : Migration
{
}
