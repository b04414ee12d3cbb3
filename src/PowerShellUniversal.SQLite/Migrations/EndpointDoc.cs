/*
 * Replaces the Endpoints table's inline Documentation text column with a nullable DocumentationId
 * that points at EndpointDocumentation rows by Id, adding an index and a foreign key, and Down
 * undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240404020546_EndpointDoc")]
    public partial class EndpointDoc : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropped with no copy step, so any documentation text stored on endpoints is
            // discarded when Up runs.
            migrationBuilder.DropColumn(
                name: "Documentation",
                table: "Endpoints");

            // Nullable, so existing endpoint rows, which have no linked documentation yet, stay
            // valid.
            migrationBuilder.AddColumn<long>(
                name: "DocumentationId",
                table: "Endpoints",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Endpoints_DocumentationId",
                table: "Endpoints",
                column: "DocumentationId");

            // Added after the column and its index exist.
            migrationBuilder.AddForeignKey(
                name: "FK_Endpoints_EndpointDocumentation_DocumentationId",
                table: "Endpoints",
                column: "DocumentationId",
                principalTable: "EndpointDocumentation",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key must be removed before its index and column can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_Endpoints_EndpointDocumentation_DocumentationId",
                table: "Endpoints");

            migrationBuilder.DropIndex(
                name: "IX_Endpoints_DocumentationId",
                table: "Endpoints");

            migrationBuilder.DropColumn(
                name: "DocumentationId",
                table: "Endpoints");

            // The restored column comes back empty, because linked documentation rows are not
            // copied back, and NOCASE makes SQLite compare its text case-insensitively.
            migrationBuilder.AddColumn<string>(
                name: "Documentation",
                table: "Endpoints",
                type: "TEXT",
                nullable: true,
                collation: "NOCASE");
        }
    }
}
