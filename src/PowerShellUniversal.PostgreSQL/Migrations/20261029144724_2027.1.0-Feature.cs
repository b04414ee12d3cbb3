/*
 * Adds two non-null integer columns, Timeout and Type, to the PostgreSQL PowerShellMiddlewares
 * table, and removes them when the migration is rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    public partial class _202710FeatureMiddleware : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 30, since a non-null column added to a populated table needs a
            // value for each row.
            migrationBuilder.AddColumn<int>(
                name: "Timeout",
                table: "PowerShellMiddlewares",
                type: "integer",
                nullable: false,
                defaultValue: 30);

            // Existing rows get Type 0.
            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PowerShellMiddlewares",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards stored values; reapplying Up restores only the defaults 30 and 0.
            migrationBuilder.DropColumn(
                name: "Timeout",
                table: "PowerShellMiddlewares");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "PowerShellMiddlewares");
        }
    }
}
