/*
 * Maps the server's model types onto database tables through Entity Framework Core, and also keeps
 * ASP.NET Core data-protection keys through IDataProtectionKeyContext. Both SaveChanges overrides
 * first call UpdateConfigurationFileHashes, which refreshes ContentHash on any added
 * ConfigurationFile or one whose Content changed, and then hand off to the base save. That way the
 * stored hash and the content are written in the same save. OnModelCreating sets up the schema
 * rules: unique and lookup indexes, JSON conversions for dictionary properties, properties left
 * out of the tables, navigations loaded automatically, and delete behaviour between related rows.
 * The DbSet properties at the end list the entity sets the context exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PowerShellUniversal;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Auditing;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Models.Workflows;

namespace PowerShellUniversal.Extensibility;

/// <summary>
/// Implementing IDataProtectionKeyContext is what lets ASP.NET Core data protection persist its
/// keys through this context, via the DataProtectionKeys set.
/// </summary>
public class PSUDataContext : DbContext, IDataProtectionKeyContext
{
    /// <summary>
    /// No options are passed here, so the database provider has to be chosen by an OnConfiguring
    /// override before the context can run queries.
    /// </summary>
    public PSUDataContext(  )
    {
    }

    /// <summary>
    /// Protected and taking non-generic DbContextOptions, so only a derived context can supply
    /// provider options through this constructor.
    /// </summary>
    protected PSUDataContext( DbContextOptions options ) : base( options )
    {
    }


    /// <summary>
    /// The parameterless DbContext.SaveChanges calls this overload with true, so overriding it
    /// covers both sync entry points.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Must run before the base save so the recomputed ContentHash is part of the same set of
        // changes written to the database.
        UpdateConfigurationFileHashes();

        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// The parameterless async overloads route through this one, so the hash refresh also happens
    /// for async saves.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = new CancellationToken())
    {
        UpdateConfigurationFileHashes();

        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Entries&lt;T&gt;() runs change detection first when auto-detect is on, so edits to tracked
    /// ConfigurationFile objects show up as modified Content here. An entry marked Modified only
    /// for other columns keeps its old hash. An added file always gets a hash, even if its Content
    /// equals an existing file's.
    /// </summary>
    private void UpdateConfigurationFileHashes()
    {
        var entries = ChangeTracker.Entries<ConfigurationFile>()
            .Where(entry => entry.State == EntityState.Added
                            || entry.Property(file => file.Content).IsModified);

        // The hash is taken from the entity's current Content, so a file whose Content is set back
        // to its original value in the same unit of work still gets rehashed.
        foreach (var entry in entries)
            entry.Entity.ContentHash = ConfigurationChangeHash.ComputeSha(entry.Entity.Content);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // At most one ConfigurationFile per Path; saving a second row with the same Path fails in
        // the database.
        modelBuilder.Entity<ConfigurationFile>()
            .HasIndex(file => file.Path)
            .IsUnique();

        // With sentinel -1, EF leaves this column out of the INSERT only when the value is -1, so
        // the database default of 60 is stored. Any other value, including 0, is written as given.
        modelBuilder.Entity<Settings>()
            .Property(m => m.AppTokenCacheDurationSeconds)
            .HasDefaultValue(60)
            .HasSentinel(-1);

        // Each VariableSecretRevision Key may appear only once.
        modelBuilder.Entity<VariableSecretRevision>()
            .HasIndex(item => item.Key)
            .IsUnique();

        // LanguageId is limited to 128 characters and cannot be null.
        modelBuilder.Entity<Translation>()
            .Property(item => item.LanguageId)
            .HasMaxLength(128)
            .IsRequired();

        // Together with the rule above, this allows one Translation row per language.
        modelBuilder.Entity<Translation>()
            .HasIndex(item => item.LanguageId)
            .IsUnique();

        // Strings is stored as a single JSON text column. The comparer checks dictionary contents
        // rather than references, so a key changed in place is detected on save. Snapshots are
        // copies made by the third lambda. The hash sorts by key first, so {"a":"1","b":"2"} and
        // {"b":"2","a":"1"} compare equal and hash alike. Two nulls are equal, but null and an
        // empty dictionary are not.
        modelBuilder.Entity<Translation>()
            .Property(item => item.Strings)
            .HasConversion(
                value => JsonSerializer.Serialize(value, (JsonSerializerOptions?)null),
                value => JsonSerializer.Deserialize<Dictionary<string, string>>(value, (JsonSerializerOptions?)null),
                new ValueComparer<Dictionary<string, string>>(
                    (left, right) => left == right
                        || (left != null
                            && right != null
                            && left.Count == right.Count
                            && left.All(pair => right.ContainsKey(pair.Key) && right[pair.Key] == pair.Value)),
                    value => value == null
                        ? 0
                        : value.OrderBy(pair => pair.Key)
                            .Aggregate(0, (hash, pair) => HashCode.Combine(hash, pair.Key, pair.Value)),
                    value => value == null ? null : new Dictionary<string, string>(value)));

        // Configure is not a column.
        modelBuilder.Entity<AuthenticationMethod>()
            .Ignore(m => m.Configure);

        // Same JSON conversion and content comparer as Translation.Strings, so in-place edits to
        // Properties are saved and key order does not matter.
        modelBuilder.Entity<LoggingTarget>().Property(m => m.Properties)
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<Dictionary<string, string>>(v, (JsonSerializerOptions?)null),
                new ValueComparer<Dictionary<string, string>>(
                    (left, right) => left == right
                        || (left != null
                            && right != null
                            && left.Count == right.Count
                            && left.All(pair => right.ContainsKey(pair.Key) && right[pair.Key] == pair.Value)),
                    value => value == null
                        ? 0
                        : value.OrderBy(pair => pair.Key)
                            .Aggregate(0, (hash, pair) => HashCode.Combine(hash, pair.Key, pair.Value)),
                    value => value == null ? null : new Dictionary<string, string>(value)
                )
            );

        // AutoInclude makes every Computer query load Tags unless the query calls
        // IgnoreAutoIncludes.
        modelBuilder.Entity<Computer>().Navigation(m => m.Tags).AutoInclude();
        modelBuilder.Entity<Dashboard>().Navigation(m => m.Pages).AutoInclude();
        // One runtime row per dashboard and computer pair.
        modelBuilder.Entity<DashboardRuntime>()
            .HasIndex(runtime => new { runtime.DashboardId, runtime.ComputerId })
            .IsUnique();

        // The relationship has no navigation properties, only the DashboardId foreign key.
        // Deleting a Dashboard deletes its runtime rows in the database.
        modelBuilder.Entity<DashboardRuntime>()
            .HasOne<Dashboard>()
            .WithMany()
            .HasForeignKey(runtime => runtime.DashboardId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a Computer likewise removes its runtime rows.
        modelBuilder.Entity<DashboardRuntime>()
            .HasOne<Computer>()
            .WithMany()
            .HasForeignKey(runtime => runtime.ComputerId)
            .OnDelete(DeleteBehavior.Cascade);

        // Module rows are deleted along with their Computer.
        modelBuilder.Entity<Module>()
            .HasOne<Computer>()
            .WithMany()
            .HasForeignKey(module => module.ComputerId)
            .OnDelete(DeleteBehavior.Cascade);

        // Endpoint queries always bring back their Documentation.
        modelBuilder.Entity<Endpoint>().Navigation(m => m.Documentation).AutoInclude();

        // Only the Deployment side is named; the inverse and the foreign key come from EF
        // conventions.
        modelBuilder.Entity<DeploymentContent>()
            .HasOne(x => x.Deployment);
        // ReadOnly is not stored.
        modelBuilder.Entity<GitSettings>().Ignore( m => m.ReadOnly);

        // Script and the JobParameter members ignored below have no columns. Values set on them
        // are not persisted and are empty again after the entity is reloaded.
        modelBuilder.Entity<Job>().Ignore(m => m.Script);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.JsonData);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.FormValue);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.BoolValue);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.IntegerValue);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.StringValue);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.DateValue);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.SecureStringValue);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.ValidValues);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.StringArrayValue);
        modelBuilder.Entity<JobParameter>().Ignore(m => m.CredentialValue);
        // File and Variable are loaded with every JobParameter query.
        modelBuilder.Entity<JobParameter>().Navigation(m => m.File).AutoInclude();
        modelBuilder.Entity<JobParameter>().Navigation(m => m.Variable).AutoInclude();


        // ComputerId is a nullable shadow property, with no CLR member. The relationship below
        // uses it as its foreign key, so a Job may have no Computer.
        modelBuilder.Entity<Job>()
            .Property<long?>("ComputerId")
            .IsRequired( false );
        // Optional one-to-one link between a parameter and an uploaded file.
        modelBuilder.Entity<JobParameter>()
            .HasOne<PSUFile>( p => p.File )
            .WithOne( m => m.JobParameter)
            .IsRequired( false);
        // Deleting a Computer deletes the Jobs pointing at it through ComputerId.
        modelBuilder.Entity<Job>()
            .HasOne<Computer>( p => p.Computer)
            .WithMany()
            .HasForeignKey("ComputerId")
            .IsRequired( false )
            .OnDelete( DeleteBehavior.Cascade );
        // ClientSetNull sets AppTokenId to null only on Jobs the context is tracking when the
        // token is deleted. The database itself takes no action, so the delete can fail if
        // untracked jobs still reference the token.
        modelBuilder.Entity<Job>()
            .HasOne<AppToken>( p => p.AppToken )
            .WithMany()
            .HasForeignKey( "AppTokenId" )
            .IsRequired( false )
            .OnDelete( DeleteBehavior.ClientSetNull );
        // Here the database nulls IdentityId itself when the Identity is deleted, so job history
        // outlives the user.
        modelBuilder.Entity<Job>()
            .HasOne<Identity>( p => p.Identity )
            .WithMany()
            .HasForeignKey( "IdentityId" )
            .IsRequired( false )
            .OnDelete( DeleteBehavior.SetNull );
        // Single-column indexes for filtering jobs by script, tags, read permission, status and
        // computer name.
        modelBuilder.Entity<Job>().HasIndex(m => m.ScriptFullPath);
        modelBuilder.Entity<Job>().HasIndex(m => m.Tags);
        modelBuilder.Entity<Job>().HasIndex(m => m.ReadPermission);
        modelBuilder.Entity<Job>().HasIndex(m => m.Status);
        modelBuilder.Entity<Job>().HasIndex(m => m.ComputerName);
        // The composite indexes can serve queries that filter by script and then order or page by
        // EndTime or Id.
        modelBuilder.Entity<Job>().HasIndex(m => new { m.ScriptFullPath, m.EndTime });
        modelBuilder.Entity<Job>().HasIndex(m => new { m.ScriptFullPath, m.Id });
        // Every Job query loads Identity, Parameters and AppToken, which makes large job lists
        // heavier to read.
        modelBuilder.Entity<Job>().Navigation( e => e.Identity ).AutoInclude();
        modelBuilder.Entity<Job>().Navigation( e => e.Parameters ).AutoInclude();
        modelBuilder.Entity<Job>().Navigation( e => e.AppToken ).AutoInclude();
        modelBuilder.Entity<JobOutput>().HasIndex( m => m.Timestamp );
        modelBuilder.Entity<JobOutput>().HasIndex( m => m.Type );
        // Json is not a column.
        modelBuilder.Entity<JobLog>().Ignore( m => m.Json );
        // Lookup indexes for queue entries by job, correlation id and schedule.
        modelBuilder.Entity<Models.Automation.JobQueue>().HasIndex(m => m.JobId);
        modelBuilder.Entity<Models.Automation.JobQueue>().HasIndex(m => m.CorrelationId);
        modelBuilder.Entity<Models.Automation.JobQueue>().HasIndex(m => m.Schedule);
        // Notification gets an optional foreign key through the shadow IdentityId column.
        modelBuilder.Entity<Notification>()
            .HasOne<Identity>( p => p.Identity )
            .WithMany()
            .HasForeignKey( "IdentityId" )
            .IsRequired(false);
        // A non-nullable long shadow property makes the Identity relationship required. By EF
        // convention that means AppTokens are cascade-deleted with their Identity.
        modelBuilder.Entity<AppToken>()
            .Property<long>("IdentityId");
        modelBuilder.Entity<AppToken>()
            .HasOne<Identity>( p => p.Identity )
            .WithMany()
            .HasForeignKey( "IdentityId" );
        modelBuilder.Entity<AppToken>().Navigation( m => m.Identity ).AutoInclude();
        // Test requests are removed with their Identity.
        modelBuilder.Entity<EndpointTestRequest>().HasOne(m => m.Identity).WithMany().OnDelete(DeleteBehavior.Cascade);
        // Optional one-to-one link between pipeline output and a stored file.
        modelBuilder.Entity<JobPipelineOutput>().HasOne<PSUFile>( p => p.File )
            .WithOne( m => m.JobPipelineOutput )
            .IsRequired( false );
        // Roles, Password and OldPassword stay in memory only and are never written to the
        // Identity table.
        modelBuilder.Entity<Identity>().Ignore( m => m.Roles );
        modelBuilder.Entity<Identity>().Ignore( m => m.Password);
        modelBuilder.Entity<Identity>().Ignore( m => m.OldPassword);
        // Log exports are removed with their Identity.
        modelBuilder.Entity<LogExport>().HasOne(m => m.Identity).WithMany().OnDelete(DeleteBehavior.Cascade);
        // Separate indexes for each audit filter column.
        modelBuilder.Entity<AuditLogEntry>().HasIndex(m => m.TimestampUtc);
        modelBuilder.Entity<AuditLogEntry>().HasIndex(m => m.Action);
        modelBuilder.Entity<AuditLogEntry>().HasIndex(m => m.Feature);
        modelBuilder.Entity<AuditLogEntry>().HasIndex(m => m.Resource);
        modelBuilder.Entity<AuditLogEntry>().HasIndex(m => m.UserName);
        modelBuilder.Entity<AuditLogEntry>().HasIndex(m => m.Success);
        // Portal pages, component instances, components, permissions and terminal instances each
        // load the listed navigation on every query.
        modelBuilder.Entity<PortalPage>().Navigation( m => m.Component ).AutoInclude();
        modelBuilder.Entity<PortalComponentInstance>().Navigation( m => m.Properties ).AutoInclude();
        modelBuilder.Entity<PortalComponent>().Navigation( m => m.Properties ).AutoInclude();
        modelBuilder.Entity<Permission>().Navigation( m => m.Identity ).AutoInclude();
        modelBuilder.Entity<TerminalInstance>().Navigation(m => m.Identity).AutoInclude();
        // Deleting an Identity deletes its terminal instances.
        modelBuilder.Entity<TerminalInstance>().HasOne(m => m.Identity).WithMany().OnDelete(DeleteBehavior.Cascade);
        // TerminalHistory links to its instance through the shadow TerminalInstanceId column.
        modelBuilder.Entity<TerminalHistory>()
            .HasOne<TerminalInstance>( p => p.TerminalInstance )
            .WithMany()
            .HasForeignKey( "TerminalInstanceId" );
        // These Notification members are not stored.
        modelBuilder.Entity<Notification>().Ignore( m => m.Dashboard);
        modelBuilder.Entity<Notification>().Ignore( m => m.Script);
        modelBuilder.Entity<Notification>().Ignore( m => m.License);
        // Adds cascade delete to the Identity relationship configured above, so removing an
        // Identity also removes its notifications.
        modelBuilder.Entity<Notification>().HasOne(m => m.Identity).WithMany().OnDelete(DeleteBehavior.Cascade);
        // Job feedback is removed with its Identity.
        modelBuilder.Entity<JobFeedback>().HasOne(m => m.Identity).WithMany().OnDelete(DeleteBehavior.Cascade);
        // The five cascades below mean deleting a Job also deletes its output, parameters,
        // pipeline output, feedback and notifications.
        modelBuilder.Entity<Job>()
            .HasMany( p => p.JobOutput)
            .WithOne(m => m.Job)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<Job>()
            .HasMany( p => p.Parameters)
            .WithOne(m => m.Job)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<Job>()
            .HasMany( p => p.JobPipelineOutputs)
            .WithOne(m => m.Job)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<Job>()
            .HasMany( p => p.JobFeedbacks)
            .WithOne(m => m.Job)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<Job>()
            .HasMany( p => p.Notifications)
            .WithOne(m => m.Job)
            .OnDelete(DeleteBehavior.Cascade);
        // LogEntry uses LogId as its primary key instead of a conventional Id.
        modelBuilder.Entity<LogEntry>().HasKey(m => m.LogId);
        modelBuilder.Entity<LogEntry>().HasIndex(m => m.LogId);
        modelBuilder.Entity<LogEntry>().HasIndex(m => m.Scope);
        modelBuilder.Entity<LogEntry>().HasIndex(m => m.Resource);
        modelBuilder.Entity<LogEntry>().HasIndex(m => m.Feature);
        // The Feature plus TimeStamp index can serve time-ordered reads within one feature.
        modelBuilder.Entity<LogEntry>().HasIndex(m => new { m.Feature, m.TimeStamp });
        modelBuilder.Entity<LogEntry>().HasIndex(m => m.NodeName);
        modelBuilder.Entity<LogEntry>().HasIndex(m => m.Level);
        // Non-unique index, so several DataItems may share a Key.
        modelBuilder.Entity<DataItem>().HasIndex( m => m.Key );
        modelBuilder.Entity<UserSession>().HasIndex(m => m.ConnectedTime);
        // One activity-count row per writer per minute; inserting a second for the same MinuteUtc
        // and WriterId fails.
        modelBuilder.Entity<HealthActivityCount>()
            .HasIndex(m => new { m.MinuteUtc, m.WriterId })
            .IsUnique();
        // NodeName is capped at 256 characters.
        modelBuilder.Entity<HealthActivityCount>()
            .Property(m => m.NodeName)
            .HasMaxLength(256);
        modelBuilder.Entity<Permission>().Navigation( m => m.Identity ).AutoInclude();
        // ChildRole is not stored.
        modelBuilder.Entity<Role>().Ignore( m => m.ChildRole);
        // These Script members have no columns, and Script queries always load ScriptParameters.
        modelBuilder.Entity<Script>().Ignore(m => m.Examples);
        modelBuilder.Entity<Script>().Ignore(m => m.OldName);
        modelBuilder.Entity<Script>().Ignore(m => m.PreviousContent);
        modelBuilder.Entity<Script>().Ignore(m => m.Identity);
        modelBuilder.Entity<Script>().Navigation(e => e.ScriptParameters).AutoInclude();
        // Schedules, triggers and one-time schedules always load their parameters.
        modelBuilder.Entity<Schedule>().Navigation(e => e.Parameters).AutoInclude();
        modelBuilder.Entity<Trigger>().Navigation(e => e.Parameters).AutoInclude();
        // Parameters have no navigation back to the schedule, and are deleted with their
        // OneTimeSchedule.
        modelBuilder.Entity<OneTimeSchedule>()
            .HasMany(e => e.Parameters)
            .WithOne()
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<OneTimeSchedule>().Navigation(e => e.Parameters).AutoInclude();
        // Test suites always load their test cases.
        modelBuilder.Entity<TestSuite>().Navigation(m => m.TestCases).AutoInclude();
        // These Variable and SecretVariable members are not stored.
        modelBuilder.Entity<Variable>().Ignore(m => m.DeleteSecret);
        modelBuilder.Entity<Variable>().Ignore(m => m.DisplayValue);
        modelBuilder.Entity<Variable>().Ignore(m => m.UserName);
        modelBuilder.Entity<Variable>().Ignore(m => m.Password);
        modelBuilder.Entity<Variable>().Ignore(m => m.Force);
        modelBuilder.Entity<SecretVariable>().Ignore(m => m.DeleteSecret);
        modelBuilder.Entity<SecretVariable>().Ignore(m => m.DisplayValue);
        modelBuilder.Entity<SecretVariable>().Ignore(m => m.UserName);
        modelBuilder.Entity<SecretVariable>().Ignore(m => m.Password);
        // Workflows always load their parameters.
        modelBuilder.Entity<Workflow>().Navigation(e => e.WorkflowParameters).AutoInclude();
        // Lookup indexes for listing chats by conversation, agent, user and recent activity.
        modelBuilder.Entity<AiAgentChat>().HasIndex(m => m.ConversationId);
        modelBuilder.Entity<AiAgentChat>().HasIndex(m => m.AgentName);
        modelBuilder.Entity<AiAgentChat>().HasIndex(m => m.UserName);
        modelBuilder.Entity<AiAgentChat>().HasIndex(m => m.LastActivityTime);
        // Messages and actions belong to a chat through AiAgentChatId and are deleted with it.
        modelBuilder.Entity<AiAgentChat>()
            .HasMany(m => m.Messages)
            .WithOne(m => m.Chat)
            .HasForeignKey(m => m.AiAgentChatId)
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<AiAgentChat>()
            .HasMany(m => m.Actions)
            .WithOne(m => m.Chat)
            .HasForeignKey(m => m.AiAgentChatId)
            .OnDelete(DeleteBehavior.Cascade);
        // Indexes on chat id plus Sequence can serve reading a chat's messages and actions in
        // order.
        modelBuilder.Entity<AiAgentChatMessage>().HasIndex(m => new { m.AiAgentChatId, m.Sequence });
        modelBuilder.Entity<AiAgentChatAction>().HasIndex(m => new { m.AiAgentChatId, m.Sequence });
        modelBuilder.Entity<AiAgentChatAction>().HasIndex(m => m.ToolCallId);
    }

    /// <summary>
    /// By EF convention each set maps to a table named after its property unless configured
    /// otherwise, so renaming a DbSet property changes the table the model expects.
    /// </summary>
    public DbSet<AppToken> AppToken { get; set; }

    public DbSet<Vault> Vaults { get; set; }

    public DbSet<LoggingTarget> LoggingTargets { get; set; }

    public DbSet<Computer> Computer { get; set; }

    public DbSet<Deployment> Deployments { get; set; }

    public DbSet<PSUFile> Files { get; set; }

    public DbSet<ConfigurationFile> ConfigurationFiles { get; set; }

    public DbSet<GitStatus> GitStatus { get; set; }

    public DbSet<GitSettings> GitSettings { get; set; }

    public DbSet<HealthCheck> HealthChecks { get; set; }

    public DbSet<HealthActivityCount> HealthActivityCounts { get; set; }

    public DbSet<CustomHealthCheck> CustomHealthChecks { get; set; }

    public DbSet<Identity> Identity { get; set; }

    public DbSet<Job> Job { get; set; }

    public DbSet<JobLog> JobLog { get; set; }

    public DbSet<JobFeedback> JobFeedback { get; set; }

    public DbSet<JobOutput> JobOutput { get; set; }

    public DbSet<JobPipelineOutput> JobPipelineOutput { get; set; }

    public DbSet<JobParameter> JobParameter { get; set; }

    public DbSet<LogEntry> LogEntry { get; set; }

    public DbSet<AuditLogEntry> AuditLogEntries { get; set; }

    public DbSet<Notification> Notification { get; set; }

    public DbSet<Upload> Upload { get; set; }

    public DbSet<TerminalInstance> TerminalInstance { get; set; }

    public DbSet<TerminalHistory> TerminalHistory { get; set; }

    public DbSet<Activation> Activations { get; set; }

    public DbSet<License> Licenses { get; set; }
    public DbSet<SecretVariable> SecretVariables { get; set; }

    public DbSet<UserSession> UserSessions { get; set; }

    public DbSet<EventHubConnection> EventHubConnections { get; set; }

    public DbSet<LogExport> LogExports { get; set; }

    public DbSet<VariableValue> VariableValues { get; set; }

    public DbSet<VariableSecretRevision> VariableSecretRevisions { get; set; }

    public DbSet<GitBundle> GitBundles { get; set; }

    public DbSet<ProductVersion> ProductVersions { get; set; }

    public DbSet<ComputerTag> ComputerTag { get; set; }

    public DbSet<DataItem> Dataitems { get; set; }
    public DbSet<PersistenceSetting> PersistenceSettings { get; set; }

    public DbSet<Script> Scripts { get; set; }
    public DbSet<Notebook> Notebooks { get; set; }

    public DbSet<AuthenticationMethod> AuthenticationMethods { get; set; }

    public DbSet<Role> Roles { get; set; }

    public DbSet<Tag> Tags { get; set; }

    public DbSet<Translation> Translations { get; set; }

    public DbSet<PowerShellMiddleware> PowerShellMiddlewares { get; set; }

    public DbSet<Branding> Branding { get; set; }

    public DbSet<PublishedFolder> PublishedFolders { get; set; }

    public DbSet<PortalComponent> PortalComponents { get; set; }

    public DbSet<PortalPage> PortalPages { get; set; }

    public DbSet<EventHub> EventHubs { get; set; }

    public DbSet<Terminal> Terminals { get; set; }

    public DbSet<ComputerGroup> ComputerGroups { get; set; }

    public DbSet<Settings> Settings { get; set; }

    public DbSet<ExecutionEnvironment> ExecutionEnvironments { get; set; }

    public DbSet<Schedule> Schedules { get; set; }
    public DbSet<OneTimeSchedule> OneTimeSchedules { get; set; }
    public DbSet<Trigger> Triggers { get; set; }

    public DbSet<EndpointDocumentation> EndpointDocumentation { get; set; }

    public DbSet<Endpoint> Endpoints { get; set; }

    /// <summary>
    /// Dashboard rows are exposed as Apps and DashboardRuntime rows as AppRuntimes.
    /// </summary>
    public DbSet<Dashboard> Apps { get; set; }
    public DbSet<DashboardRuntime> AppRuntimes { get; set; }

    public DbSet<Folder> Folders { get; set; }
    public DbSet<Module> Modules { get; set; }

    public DbSet<Permission> Permissions { get; set; }

    public DbSet<PSUBreakpoint> Breakpoints { get; set; }

    /// <summary>
    /// Required by IDataProtectionKeyContext; the data-protection key store reads and writes this
    /// set.
    /// </summary>
    public DbSet<DataProtectionKey> DataProtectionKeys { get; set; }
    public DbSet<SystemSettings> SystemSettings { get; set; }
    public DbSet<RateLimitRule> RateLimitRules { get; set; }

    public DbSet<ChildProcess> ChildProcesses { get; set; }
    public DbSet<ChildRunspace> ChildRunspaces { get; set; }
    public DbSet<ChildProcessAssembly> ChildProcessAssemblies { get; set; }

    public DbSet<TestSuite> TestSuites { get; set; }
    public DbSet<TestFile> TestFiles { get; set; }
    public DbSet<TestRun> TestRuns { get; set; }
    public DbSet<TestCase> TestCases { get; set; }

    public DbSet<EndpointTestRequest> EndpointTestRequests { get; set; }

    /// <summary>
    /// These types come from the Models.Automation namespace, which is not imported, so they are
    /// written with their namespace.
    /// </summary>
    public DbSet<Models.Automation.JobQueue> JobQueues { get; set; }
    public DbSet<Models.Automation.ScheduleKey> ScheduleKeys { get; set; }

    public DbSet<Models.SshKey> SshKeys { get; set; }

    public DbSet<Models.Intelligence.AiTool> AiTools { get; set; }
    public DbSet<Models.Intelligence.McpServer> McpServers { get; set; }

    public DbSet<Models.Workflows.Workflow> Workflows { get; set; }
    public DbSet<Models.Intelligence.AiAgent> AiAgents { get; set; }
    public DbSet<Models.Intelligence.AiAgentChat> AiAgentChats { get; set; }
    public DbSet<Models.Intelligence.AiAgentChatMessage> AiAgentChatMessages { get; set; }
    public DbSet<Models.Intelligence.AiAgentChatAction> AiAgentChatActions { get; set; }
    public DbSet<WorkflowParameter> WorkflowParameters { get; set; }
}
