/*
 * An Entity Framework Core migration for SQLite that adds storage for branding settings and a list
 * of login-page links tied to them. Up creates the Branding table first, then LoginPageLink with a
 * foreign key into it and an index on that key. Down removes both tables in the opposite order.
 * The table names used in Down must match those created in Up, or the rollback fails.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PowerShellUniversal.SQLite.Migrations
{
    /// <inheritdoc />
    public partial class BrandingDb : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column except Id is nullable text, so a row may hold only some settings. Most
            // columns use SQLite's NOCASE collation, which makes comparisons ignore ASCII case:
            // "#FFFFFF" equals "#ffffff". CssStylesheet and CssStylesheetIntegrity keep the
            // default binary collation, so their values compare case-sensitively.
            migrationBuilder.CreateTable(
                name: "Branding",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PrimaryColor = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    PrimaryFontColor = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    SecondaryColor = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    SecondaryFontColor = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    HeaderColor = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    HeaderFontColor = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    AdminConsoleTitle = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    AppNotRunningDescription = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    Copyright = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    AppBarLogo = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    CssStylesheet = table.Column<string>(type: "TEXT", nullable: true),
                    CssStylesheetIntegrity = table.Column<string>(type: "TEXT", nullable: true),
                    FavIcon = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    LoginPageDescription = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    LoginPageImage = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    LoginPageText = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    LoginPageTitle = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    NotAuthorizedDescription = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    NotAuthorizedTitle = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    PageNotFoundDescription = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    PageNotFoundTitle = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    LoggedOut = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    LoggedOutDescription = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE")
                },
                constraints: table =>
                {
                    // Id is the single-column key. With the Sqlite:Autoincrement annotation it
                    // becomes INTEGER PRIMARY KEY AUTOINCREMENT, so SQLite does not reuse the id
                    // of a deleted row.
                    table.PrimaryKey("PK_Branding", x => x.Id);
                });

            // This table is created after Branding because its foreign key names Branding as the
            // principal table, and that table must already exist.
            migrationBuilder.CreateTable(
                name: "LoginPageLink",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Text = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    Url = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    Icon = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    BrandingId = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // BrandingId is nullable, so a link row can exist without belonging to any
                    // Branding row.
                    table.PrimaryKey("PK_LoginPageLink", x => x.Id);
                    // The foreign key passes no delete action, so the MigrationBuilder default
                    // applies. A Branding row that links still point to cannot be removed through
                    // this constraint alone.
                    table.ForeignKey(
                        name: "FK_LoginPageLink_Branding_BrandingId",
                        column: x => x.BrandingId,
                        principalTable: "Branding",
                        principalColumn: "Id");
                });

            // This index speeds up lookups of the links for one Branding id, such as "WHERE
            // BrandingId = 1". Without it, each lookup would scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_LoginPageLink_BrandingId",
                table: "LoginPageLink",
                column: "BrandingId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // LoginPageLink is dropped first because its foreign key depends on Branding. Dropping
            // Branding first could break or be refused while that reference exists.
            migrationBuilder.DropTable(
                name: "LoginPageLink");

            // Dropping this table also discards all branding settings stored in it, so rolling
            // back this migration loses that data.
            migrationBuilder.DropTable(
                name: "Branding");
        }
    }
}
