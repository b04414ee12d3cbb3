/*
 * Adds a nullable FileName column to the EndpointSettings table with a unique index over the rows
 * that have a value, and Down removes both again.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.SqlServer.Metadata;

#nullable disable

namespace PowerShellUniversal.SQL.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PsuDbContext))]
    [Migration("20250304215443_5.4")]
    public partial class PsuSchema54Migration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "FileName",
                table: "EndpointSettings",
                type: "nvarchar(900)",
                maxLength: 900,
                nullable: true);

            // The filter keeps rows with a null FileName out of the index, so many rows may leave
            // it unset while every name that is set must be distinct.
            migrationBuilder.CreateIndex(
                name: "EndpointFileNameIdx",
                table: "EndpointSettings",
                column: "FileName",
                unique: true,
                filter: "[FileName] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first because SQL Server will not drop a column that an index still
            // references.
            migrationBuilder.DropIndex(
                name: "EndpointFileNameIdx",
                table: "EndpointSettings");

            migrationBuilder.DropColumn(
                name: "FileName",
                table: "EndpointSettings");
        }
    }
}
