/*
 * Replaces the tag join tables with a nullable PostgreSQL text array column named Tags on each
 * tagged table. Up removes the four join tables and the link from Tags to PortalPages, then adds
 * the array columns. Down puts the old schema back in reverse order. The constraints for each
 * rebuilt table come from CachedDelegates.Instance. The DbContext attribute binds the migration to
 * PsuDbContext, and the Migration attribute gives the id that orders it among the other
 * migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    [DbContext(typeof(PsuDbContext))]
    [Migration("20241006150504_5.0.10.1")]
    public partial class AddTagJoinTables : Migration
    {
        /// <summary>
        /// Steps run in the order written, so each dependent object is dropped before the object it
        /// depends on.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key uses PortalPageId, so it is dropped before that column is removed
            // below.
            migrationBuilder.DropForeignKey(
                name: "FK_Tags_PortalPages_PortalPageId",
                table: "Tags");

            migrationBuilder.DropTable(
                name: "DashboardTag");

            migrationBuilder.DropTable(
                name: "EndpointTag");

            migrationBuilder.DropTable(
                name: "ScriptTag");

            migrationBuilder.DropTable(
                name: "TagVariable");

            // The index is on PortalPageId, so it is dropped before the column is.
            migrationBuilder.DropIndex(
                name: "IX_Tags_PortalPageId",
                table: "Tags");

            migrationBuilder.DropColumn(
                name: "PortalPageId",
                table: "Tags");

            // All five array columns are nullable and have no default, so rows that already exist
            // get NULL rather than an empty array.
            migrationBuilder.AddColumn<string[]>(
                name: "Tags",
                table: "Variable",
                type: "text[]",
                nullable: true);

            migrationBuilder.AddColumn<string[]>(
                name: "Tags",
                table: "Scripts",
                type: "text[]",
                nullable: true);

            migrationBuilder.AddColumn<string[]>(
                name: "Tags",
                table: "PortalPages",
                type: "text[]",
                nullable: true);

            migrationBuilder.AddColumn<string[]>(
                name: "Tags",
                table: "Endpoints",
                type: "text[]",
                nullable: true);

            migrationBuilder.AddColumn<string[]>(
                name: "Tags",
                table: "Apps",
                type: "text[]",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up in the opposite order: array columns first, then the plain column, tables
        /// and indexes, and the foreign key last.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards whatever tag strings they hold. Down does not copy
            // them back into the join tables it recreates.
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

            // PortalPageId is nullable, so existing Tags rows can take the column without a value.
            migrationBuilder.AddColumn<long>(
                name: "PortalPageId",
                table: "Tags",
                type: "bigint",
                nullable: true);

            // Each join table holds two non-null bigint ids. Keys and relations come from the
            // CachedDelegates member passed as constraints.
            migrationBuilder.CreateTable(
                name: "DashboardTag",
                columns: table => new
                {
                    DashboardsId = table.Column<long>(type: "bigint", nullable: false),
                    TagId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: CachedDelegates.Instance.ConfigureDashboardTagTable);

            migrationBuilder.CreateTable(
                name: "EndpointTag",
                columns: table => new
                {
                    EndpointsId = table.Column<long>(type: "bigint", nullable: false),
                    TagId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: CachedDelegates.Instance.ConfigureEndpointTagTable);

            migrationBuilder.CreateTable(
                name: "ScriptTag",
                columns: table => new
                {
                    ScriptsId = table.Column<long>(type: "bigint", nullable: false),
                    TagId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: CachedDelegates.Instance.BuildScriptTagTable);

            migrationBuilder.CreateTable(
                name: "TagVariable",
                columns: table => new
                {
                    TagsId = table.Column<long>(type: "bigint", nullable: false),
                    VariablesId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: CachedDelegates.Instance.BuildTagVariableTable);

            // Rebuilt before the foreign key on the same column, mirroring the order Up used to
            // drop them.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_PortalPageId",
                table: "Tags",
                column: "PortalPageId");

            migrationBuilder.CreateIndex(
                name: "IX_DashboardTag_TagId",
                table: "DashboardTag",
                column: "TagId");

            migrationBuilder.CreateIndex(
                name: "IX_EndpointTag_TagId",
                table: "EndpointTag",
                column: "TagId");

            migrationBuilder.CreateIndex(
                name: "IX_ScriptTag_TagId",
                table: "ScriptTag",
                column: "TagId");

            // TagVariable lists TagsId first, so its extra index is on VariablesId. The other
            // three tables list the entity id first and index TagId.
            migrationBuilder.CreateIndex(
                name: "IX_TagVariable_VariablesId",
                table: "TagVariable",
                column: "VariablesId");

            // Added last because it needs PortalPageId to exist on Tags. No delete behaviour is
            // given, so the provider default applies.
            migrationBuilder.AddForeignKey(
                name: "FK_Tags_PortalPages_PortalPageId",
                table: "Tags",
                column: "PortalPageId",
                principalTable: "PortalPages",
                principalColumn: "Id");
        }
    }
}
