/*
 * Adds a required 64-bit Size column to the Dataitems table, and Down removes it so the two steps
 * undo each other.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PsuDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261019153807_2027.1.0-CacheSize")]
    public partial class AddDataItemSize : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 fills existing rows, since a non-nullable column can't be added to
            // a populated table without a value.
            migrationBuilder.AddColumn<long>(
                name: "Size",
                table: "Dataitems",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored sizes are lost, and reapplying Up resets every row to 0.
            migrationBuilder.DropColumn(
                name: "Size",
                table: "Dataitems");
        }
    }
}
