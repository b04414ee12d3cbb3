/*
 * Creates the PostgreSQL table that holds the application's settings, as an Entity Framework Core
 * migration for the Npgsql provider. The DbContext attribute ties the migration to PsuDbContext,
 * and the Migration attribute gives the ID that EF Core records in its migrations history table
 * once Up has run. Up makes one CreateTable call that declares every column with an explicit
 * PostgreSQL type, then sets the primary key in the constraints callback. Those attributes and the
 * partial class declaration must stay in place for EF Core to discover and apply the migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace PowerShellUniversal.PostgreSQL.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PsuDbContext))]
    [Migration("20240326213423_Settings")]
    public partial class Settings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column maps a CLR type to a PostgreSQL type: string to text, char to
            // character(1), int to integer, long to bigint, bool to boolean, and string[] to a
            // native text[] array. Reference-typed columns (strings and arrays) are declared
            // nullable, while value-typed columns (ints, bools and the char) are declared NOT NULL
            // with no database default, so any insert must supply a value for each of them. Id
            // uses the identity-by-default strategy: PostgreSQL generates the next value when an
            // insert leaves Id out but still accepts an explicit value. CsvDelimiter as
            // character(1) holds exactly one character, so a longer string cannot be stored there.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    LogLevel = table.Column<string>(type: "text", nullable: true),
                    Url = table.Column<string>(type: "text", nullable: true),
                    WorkingDirectory = table.Column<string>(type: "text", nullable: true),
                    DefaultUser = table.Column<string>(type: "text", nullable: true),
                    DefaultPassword = table.Column<string>(type: "text", nullable: true),
                    AzureApplicationID = table.Column<string>(type: "text", nullable: true),
                    CsvDelimiter = table.Column<char>(type: "character(1)", nullable: false),
                    Pages = table.Column<int>(type: "integer", nullable: false),
                    JobHistory = table.Column<int>(type: "integer", nullable: false),
                    Anonymous = table.Column<bool>(type: "boolean", nullable: false),
                    UseWindowsAuthentication = table.Column<bool>(type: "boolean", nullable: false),
                    UseAzureActiveDirectoryAuthentication = table.Column<bool>(type: "boolean", nullable: false),
                    EnableSwagger = table.Column<bool>(type: "boolean", nullable: false),
                    EnableDevPackages = table.Column<bool>(type: "boolean", nullable: false),
                    EnableApiReference = table.Column<bool>(type: "boolean", nullable: false),
                    AzureTenantId = table.Column<string>(type: "text", nullable: true),
                    AzureAdGroup = table.Column<string>(type: "text", nullable: true),
                    CertificateSecurity = table.Column<string>(type: "text", nullable: true),
                    JobOutputUI = table.Column<string>(type: "text", nullable: true),
                    PowerShellVersion = table.Column<string[]>(type: "text[]", nullable: true),
                    RepositoryPaths = table.Column<string[]>(type: "text[]", nullable: true),
                    AdditionalModulePaths = table.Column<string[]>(type: "text[]", nullable: true),
                    EnableApiDocs = table.Column<bool>(type: "boolean", nullable: false),
                    JobType = table.Column<string>(type: "text", nullable: true),
                    AppName = table.Column<string>(type: "text", nullable: true),
                    AppShortName = table.Column<string>(type: "text", nullable: true),
                    LogOutputLines = table.Column<int>(type: "integer", nullable: false),
                    AppDescription = table.Column<string>(type: "text", nullable: true),
                    AppThemeColor = table.Column<string>(type: "text", nullable: true),
                    SettingsVersion = table.Column<int>(type: "integer", nullable: false),
                    EnableCLIUser = table.Column<bool>(type: "boolean", nullable: false),
                    PowerBIUpdateRetries = table.Column<int>(type: "integer", nullable: false),
                    JobRetentionDays = table.Column<int>(type: "integer", nullable: false),
                    PowerShellExecutionPath = table.Column<string>(type: "text", nullable: true),
                    PowerShell7ExecutionPath = table.Column<string>(type: "text", nullable: true),
                    MaxConcurrentJobs = table.Column<int>(type: "integer", nullable: false),
                    EnableCLIApp = table.Column<bool>(type: "boolean", nullable: false),
                    ExtraHeaders = table.Column<string>(type: "text", nullable: true),
                    EnableCLIScript = table.Column<bool>(type: "boolean", nullable: false),
                    Certificate = table.Column<string>(type: "text", nullable: true),
                    HttpPort = table.Column<int>(type: "integer", nullable: false),
                    HttpsPort = table.Column<int>(type: "integer", nullable: false),
                    EnableMcpEndpoint = table.Column<bool>(type: "boolean", nullable: false),
                    IgnoreCertificateAuthority = table.Column<bool>(type: "boolean", nullable: false),
                    SelfService = table.Column<bool>(type: "boolean", nullable: false),
                    DisablePowerBIDataSetSync = table.Column<bool>(type: "boolean", nullable: false),
                    DiagnosticsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    CertificatePassword = table.Column<string>(type: "text", nullable: true),
                    UpdateServices = table.Column<bool>(type: "boolean", nullable: false),
                    SetupComplete = table.Column<bool>(type: "boolean", nullable: false),
                    ProgressiveWebApp = table.Column<bool>(type: "boolean", nullable: false),
                    DisableSignatureVerificationForPackageManagement = table.Column<bool>(type: "boolean", nullable: false),
                    ListenPipe = table.Column<bool>(type: "boolean", nullable: false),
                    RequestLogPath = table.Column<string>(type: "text", nullable: true),
                    RequestLogRetentionDays = table.Column<int>(type: "integer", nullable: false),
                    ListenHttp = table.Column<bool>(type: "boolean", nullable: false),
                    AccessControlAllowOrigin = table.Column<string>(type: "text", nullable: true),
                    AccessControlAllowHeaders = table.Column<string>(type: "text", nullable: true),
                    AccessControlMaxAge = table.Column<string>(type: "text", nullable: true),
                    SessionTimeout = table.Column<int>(type: "integer", nullable: false),
                    LaunchBrowser = table.Column<bool>(type: "boolean", nullable: false),
                    AccessControlAllowMethods = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Declares Id as the primary key under the constraint name PK_Settings, so
                    // every row must have a unique, non-null Id, and PostgreSQL backs the
                    // constraint with a unique index. Because Id is also an identity column,
                    // inserts that omit it get a fresh generated value. An insert that supplies an
                    // explicit Id already in use is rejected by this constraint. A later migration
                    // that drops or renames this key has to refer to it by the name PK_Settings.
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });
        }
    }
}
