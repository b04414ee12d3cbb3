#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PowerShellUniversal.SQL.Migrations;

/// <inheritdoc />
public partial class BreakpointsUpdate : Migration
{
}
