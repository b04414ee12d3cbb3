using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal;

#nullable disable

/// <inheritdoc />
public partial class FeatureMiddlewareMigration : Migration
{
}
