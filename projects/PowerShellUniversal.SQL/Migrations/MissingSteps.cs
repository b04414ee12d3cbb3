using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

// The forward steps (Up) of these migrations, and the model of the snapshot, are not in the source:
// they compile with empty bodies. No migration creates the core tables either, so Migrate() cannot
// build a schema from an empty database, and with the empty snapshot it stops at its pending-model
// check; DatabaseFeature creates the schema with EnsureCreated when Data:RunMigrations is false.
partial class WorkflowParametersMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }

namespace PowerShellUniversal.SQL.Migrations
{
    partial class AddAiAgentProvider { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddAiAgentRoles { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddAiToolsColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddConfigurationModelColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddDashboardIconName { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddDisableRequiredModuleInstallationToSettings { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddLicenseOnline { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddMcpToolsAndColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddNotebooks { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddPortalColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddSchedulesAndTestTables { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddSourceModuleColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddToolsAiAgentsColumn { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AddWorkflowScheduleColumns { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AiAgentCustomProvider { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AiToolsMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AppTokenLifespan { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class ArchiveJobAfterCompletion { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class AuditLogEntriesMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class BreakpointsUpdate { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class ChatTokenUsage { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class ComputerRuntimeMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class ConfigurationFileHashes { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class ConfigurationFilesMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Dashboards { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class DataItemsKeyIndex { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class DataProtection { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class DatabaseConfigurationMetadataMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class DatabaseInitialization { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class DatabaseTranslationsMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class DropDashboardPageTable { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class DropLoggingTargetsAndVaults { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Init { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class InitialCreate { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class KeepRunScriptsOnAgent { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class McpServersMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class McpToolLimits { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class ParameterSets { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class PausedOneTimeSchedules { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Positioning { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Release5010Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Release550Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Release560Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class ReusableSchedulesMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class RoleBuiltIn { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class RolePermissions { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Settings { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class TriggerScriptsMigration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Version510Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class Workflows2026Migration { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202506291313_202510_SqlManagedIdentity { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202510_2025_1_0_Schemas { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202620MaintenanceBannerSettings { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202620NotificationTargetUrl { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _20262AiAgents { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202630AiAgentChatHistory { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202630McpToolRunTargets { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202630RedactSensitiveJobOutput { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202710HealthActivityCounts { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class _202710SecretRevisions { protected override void Up(MigrationBuilder migrationBuilder) { } }
    partial class PsuDbContextModelSnapshot { protected override void BuildModel(ModelBuilder modelBuilder) { } }
}
