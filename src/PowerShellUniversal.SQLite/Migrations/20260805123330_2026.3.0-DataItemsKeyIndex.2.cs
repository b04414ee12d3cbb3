/*
 * Makes DataItems keys unique: Up deletes duplicate-key rows and then adds a unique index on Key,
 * and Down drops that index.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20260805123330_2026.3.0-DataItemsKeyIndex")]
    public class DataItemsKeyIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keeps only the highest-Id row per Key, so Ids 4, 7 and 9 sharing a Key leave only 9;
            // without this step the unique index below could not be built.
            migrationBuilder.Sql("DELETE FROM DataItems WHERE Id NOT IN (SELECT MAX(Id) FROM DataItems GROUP BY Key);");
            migrationBuilder.CreateIndex("IX_DataItems_Key", "DataItems", "Key", unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows deleted by Up are not restored.
            migrationBuilder.DropIndex("IX_DataItems_Key", "DataItems");
        }
    }
}
