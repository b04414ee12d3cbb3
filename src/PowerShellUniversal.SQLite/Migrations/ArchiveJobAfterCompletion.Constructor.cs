/*
 * Gives this partial Entity Framework Core migration class an empty public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    public partial class ArchiveJobAfterCompletion : Migration
    {
        public ArchiveJobAfterCompletion()
        {
        }
    }
}
