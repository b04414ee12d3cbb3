/*
 * Moves tag storage from separate rows and join tables to a text column on each tagged table. Up
 * removes the PortalPageId link on Tags and the DashboardTag, EndpointTag, ScriptTag and
 * TagVariable join tables, then adds a nullable TEXT Tags column to Variable, Scripts,
 * PortalPages, Endpoints and Apps. Down drops those columns and rebuilds the earlier shape: the
 * PortalPageId column, its index and foreign key, and the four join tables with their indexes.
 * Both methods only change schema; no rows are copied between the old tables and the new columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PowerShellUniversal;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20241006150529_5.0.10.1")]
    public partial class Release5010Migration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because it depends on PortalPageId, and that column is
            // removed further down.
            migrationBuilder.DropForeignKey(
                name: "FK_Tags_PortalPages_PortalPageId",
                table: "Tags");

            // Dropping the four join tables removes every tag link they held, and Up writes none
            // of those links into the new columns.
            migrationBuilder.DropTable(
                name: "DashboardTag");

            migrationBuilder.DropTable(
                name: "EndpointTag");

            migrationBuilder.DropTable(
                name: "ScriptTag");

            migrationBuilder.DropTable(
                name: "TagVariable");

            // The index on PortalPageId has to be gone before the column it covers can be dropped.
            migrationBuilder.DropIndex(
                name: "IX_Tags_PortalPageId",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "PortalPageId",
                table: "Tags");

            // Every new Tags column is nullable, so rows that already exist get null here and need
            // no default value.
            migrationBuilder.AddColumn<string>(
                name: "Tags",
                table: "Variable",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Tags",
                table: "Scripts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Tags",
                table: "PortalPages",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Tags",
                table: "Endpoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Tags",
                table: "Apps",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The Tags columns are dropped first, which discards whatever text they held before
            // the old tables are rebuilt.
            migrationBuilder.DropColumn(
                name: "Tags",
                table: "Variable");

            migrationBuilder.DropColumn(
                name: "Tags",
                table: "Scripts");

            migrationBuilder.DropColumn(
                name: "Tags",
                table: "PortalPages");

            migrationBuilder.DropColumn(
                name: "Tags",
                table: "Endpoints");

            migrationBuilder.DropColumn(
                name: "Tags",
                table: "Apps");

            // PortalPageId comes back as nullable because existing Tags rows have no value to fill
            // it with; it must exist before the index and foreign key below refer to it.
            migrationBuilder.AddColumn<long>(
                name: "PortalPageId",
                table: "Tags",
                type: "INTEGER",
                nullable: true);

            // The constraints callbacks are empty, so these recreated join tables get no primary
            // key and no foreign keys, only the two INTEGER id columns.
            migrationBuilder.CreateTable(
                name: "DashboardTag",
                columns: table => new
                {
                    DashboardsId = table.Column<long>(type: "INTEGER", nullable: false),
                    TagsId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                });

            migrationBuilder.CreateTable(
                name: "EndpointTag",
                columns: table => new
                {
                    EndpointsId = table.Column<long>(type: "INTEGER", nullable: false),
                    TagsId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                });

            migrationBuilder.CreateTable(
                name: "ScriptTag",
                columns: table => new
                {
                    ScriptsId = table.Column<long>(type: "INTEGER", nullable: false),
                    TagsId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                });

            migrationBuilder.CreateTable(
                name: "TagVariable",
                columns: table => new
                {
                    TagsId = table.Column<long>(type: "INTEGER", nullable: false),
                    VariablesId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                });

            // Indexes are created only after the column and tables they cover exist, which is why
            // they follow the CreateTable calls.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_PortalPageId",
                table: "Tags",
                column: "PortalPageId");

            // The index is created on the TagsId column that the table above defines.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardTag_TagId",
                table: "DashboardTag",
                column: "TagsId");

            migrationBuilder.CreateIndex(
                name: "IX_EndpointTag_TagId",
                table: "EndpointTag",
                column: "TagsId");

            migrationBuilder.CreateIndex(
                name: "IX_ScriptTag_TagId",
                table: "ScriptTag",
                column: "TagsId");

            // Unlike the three indexes above, which cover TagsId, this one covers the VariablesId
            // side of the link.
            migrationBuilder.CreateIndex(
                name: "IX_TagVariable_VariablesId",
                table: "TagVariable",
                column: "VariablesId");

            // The foreign key is added last so that both the PortalPageId column and its index are
            // already in place; with NoAction, deleting a portal page does not cascade to Tags
            // rows.
            migrationBuilder.AddForeignKey(
                name: "FK_Tags_PortalPages_PortalPageId",
                table: "Tags",
                column: "PortalPageId",
                principalTable: "PortalPages",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
