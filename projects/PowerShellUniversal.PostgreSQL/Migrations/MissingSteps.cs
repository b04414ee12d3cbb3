using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.PostgreSQL.Migrations;

// The forward steps (Up) of these migrations, and the model of the snapshot, are not in the source:
// they compile with empty bodies. No migration creates the core tables either, so Migrate() cannot
// build a schema from an empty database, and with the empty snapshot it stops at its pending-model
// check; DatabaseFeature creates the schema with EnsureCreated when Data:RunMigrations is false.
partial class AddAiAgentProviderColumn { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddAiAgentRoles { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddConfigurationFiles { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddDashboardPageTable { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddDataItemSizeColumn { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddDisableRequiredModuleInstallation { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddHealthActivityCounts { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddMcpToolLimitColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddMcpToolsAndColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddMigrationVersion { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddNotebooks { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddNotificationTargetUrl { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddToolsAiAgents { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddTriggerScriptsColumn { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddVariableSecretRevisions { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddWorkflows { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AiAgentCustomProvider { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AiAgentsMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AiToolDefaultMaxWaitTimeout { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class ComputerRuntimeMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Dashboards { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class DataProtection { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class DatabaseInitialization { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class DatabaseTranslations { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class DropChildProcessTablesAndLegacyColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Init { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class JobIdBigintAndDashboardIconMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Migration510 { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Migration54 { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Modules { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class PausedOneTimeSchedules { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class PortalPages { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class RepositoryImport { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Version5010Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class WorkflowParametersMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class WorkflowScheduleMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202630AiAgentChatHistory { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202630OneTimeSchedules { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class PsuDbContextModelSnapshot { protected override void BuildModel(ModelBuilder modelBuilder) { } }
