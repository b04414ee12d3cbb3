#pragma warning disable SA1649, SA1402, MA0138, MA0136, MA0048, MA0040, MA0146, MA0158, SA1505, S2365, MA0041, MA0001, MA0176, SA1629
#nullable disable

using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace PowerShellUniversal.SQLite.Migrations;

public partial class Migration5010 : Migration
{
}
