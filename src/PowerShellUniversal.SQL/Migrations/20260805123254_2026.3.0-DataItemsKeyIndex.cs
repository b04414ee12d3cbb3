/*
 * Declares an Entity Framework Core migration class whose shown constructor does nothing.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQL.Migrations;

public partial class DataItemsKeyIndex : Migration
{
    public DataItemsKeyIndex()
    {
    }
}
