/*
 * Schema migration for PsuDbContext: Up adds a nullable PasswordLastSet date-time column to the
 * Identity table, and Down drops it again, so the two steps must stay mirror images.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240707142757_PasswordLastSet")]
    public partial class PasswordLastSet : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Identity rows get NULL instead of needing a default; SQLite
            // stores the DateTime as TEXT.
            migrationBuilder.AddColumn<DateTime>(
                name: "PasswordLastSet",
                table: "Identity",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored values.
            migrationBuilder.DropColumn(
                name: "PasswordLastSet",
                table: "Identity");
        }
    }
}
