/*
 * Adds an explicit public parameterless constructor with an empty body to this partial Entity
 * Framework Core migration class.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class DropDashboardPageTable : Migration
    {
        public DropDashboardPageTable()
        {
        }
    }
}
