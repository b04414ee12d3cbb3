/*
 * Entity Framework Core migration for the SQLite PsuDbContext that changes the Identity table: Up
 * renames JobTabColumns to JobStatuses and adds a nullable TEXT column, JobColumns; Down undoes
 * both steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal.Services;
using PowerShellUniversal.SQLite;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240608230448_JobStatuses")]
    public partial class JobStatuses : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename keeps each row's existing value under the new name.
            migrationBuilder.RenameColumn(
                name: "JobTabColumns",
                newName: "JobStatuses",
                table: "Identity");

            // Nullable, so existing rows need no value.
            migrationBuilder.AddColumn<string>(
                name: "JobColumns",
                table: "Identity",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any data stored in JobColumns is lost on rollback.
            migrationBuilder.DropColumn(
                name: "JobColumns",
                table: "Identity");

            // Restores the old name with its data.
            migrationBuilder.RenameColumn(
                name: "JobStatuses",
                table: "Identity",
                newName: "JobTabColumns");
        }
    }
}
