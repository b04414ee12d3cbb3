using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PowerShellUniversal.SQLite.Migrations;

// The forward steps (Up) of these migrations, and the model of the snapshot, are not in the source:
// they compile with empty bodies. No migration creates the core tables either, so Migrate() cannot
// build a schema from an empty database: a new database starts as the seed (the schema from the
// model, with every migration below recorded as applied), and Migrate() applies only later ones.
partial class AddAiAgentCustomProvider { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddAiAgentRoles { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddAppsHostNameColumn { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddDisableRequiredModuleInstallationColumn { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddMcpToolsAndColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AddOnlineToLicenses { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Anon { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class AppTokenLifespan { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class BreakpointsUpdate { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class ComputerRuntimeMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class ConfigurationFilesMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class CustomHealthChecks { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Dashboards { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class DataProtection { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class DatabaseInitialization { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Endpoints { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class HideRunLater { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Init { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class LastChecked { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class McpToolLimitsMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Migration5010 { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Modules { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class ParameterSets { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class PausedOneTimeSchedulesMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class PortalOutputType { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class PortalPages { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Positioning { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class RedactSensitiveJobOutputMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Release2027Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Release530Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class RepositoryImport { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class RequiredVariable { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class ReusableSchedulesMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class RolePermissions { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class ScheduleBranches { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Schedules { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class ScriptParameters { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class SecretRevisions { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class SecurityContext { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Settings { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class StackTrace { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class TagPortal { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class TagRole { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Version5012Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Version5015Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Version5016Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class Version510Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202610AddGitEnvironmentVariablesSetting { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _20262AiTools { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _20262WorkflowParameters { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _20262Workflows { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202630AiAgentChatHistory { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202630ChatTokenUsage { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202630LargeJobOutputGuardrails { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202630TriggerScripts { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202710DatabaseTranslations { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class _202710HealthActivityCounts { protected override void Up(MigrationBuilder migrationBuilder) { } }
partial class PsuDbContextModelSnapshot { protected override void BuildModel(ModelBuilder modelBuilder) { } }
