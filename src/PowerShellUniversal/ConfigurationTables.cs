/*
 * Gathers one table per kind of configuration model behind typed ITable properties. The
 * constructor fills 36 of the 50 properties with new MemoryTable instances, and each passes
 * through AddTable, which hands the same instance straight back. The other 14 properties start out
 * null. All of them except AppTokens have private setters, so only this class can assign them.
 * Callers reach a table only through its property.
 */
using Newtonsoft.Json;
using UniversalDashboard;
using UniversalDashboard.Interfaces;
using UniversalDashboard.Models;

namespace PowerShellUniversal
{
    public class ConfigurationTables
    {
        /// <summary>
        /// Each line builds a fresh, independent table, and AddTable has no side effects, so the
        /// order of these lines does not matter. The constructor leaves out AppTokens, GitStatus,
        /// HealthChecks, Identities, Jobs, JobFeedback, JobParameters, JobPipelineOutput,
        /// JobOutput, PowerShellVersions, TerminalInstances, DbVersions, JobLogs and
        /// JobPipelineFiles, so these stay null after construction. A table added to the property
        /// list starts non-null only if it also gets a line here.
        /// </summary>
        public ConfigurationTables()
        {
            AccessControls = AddTable(new MemoryTable<AccessControl>());
            AuthenticationMethods = AddTable(new MemoryTable<AuthenticationMethod>());
            Breakpoints = AddTable(new MemoryTable<PSUBreakpoint>());
            Dashboards = AddTable(new MemoryTable<Dashboard>());
            DashboardComponents = AddTable(new MemoryTable<DashboardComponent>());
            DashboardFrameworks = AddTable(new MemoryTable<DashboardFramework>());
            DashboardLogs = AddTable(new MemoryTable<DashboardLog>());
            Endpoints = AddTable(new MemoryTable<Endpoint>());
            EndpointDocumentation = AddTable(new MemoryTable<EndpointDocumentation>());
            Computers = AddTable(new MemoryTable<Computer>());
            ExecutionEnvironments = AddTable(new MemoryTable<ExecutionEnvironment>());
            FileAssociations = AddTable(new MemoryTable<FileAssociation>());
            Folders = AddTable(new MemoryTable<Folder>());
            HotKeys = AddTable(new MemoryTable<HotKey>());
            Licenses = AddTable(new MemoryTable<License>());
            Middleware = AddTable(new MemoryTable<PowerShellMiddleware>());
            ProtocolHandlers = AddTable(new MemoryTable<ProtocolHandler>());
            PublishedFolders = AddTable(new MemoryTable<PublishedFolder>());
            Settings = AddTable(new MemoryTable<Settings>());
            Schedules = AddTable(new MemoryTable<Schedule>());
            Scripts = AddTable(new MemoryTable<Script>());
            ScriptTags = AddTable(new MemoryTable<ScriptTag>());
            SystemEvents = AddTable(new MemoryTable<SystemEvent>());
            Tags = AddTable(new MemoryTable<Tag>());
            Terminals = AddTable(new MemoryTable<Terminal>());
            RateLimitRules = AddTable(new MemoryTable<RateLimitRule>());
            Roles = AddTable(new MemoryTable<Role>());
            Variables = AddTable(new MemoryTable<Variable>());
            Triggers = AddTable(new MemoryTable<Trigger>());
            Translations = AddTable(new MemoryTable<Translation>());
            LoginPages = AddTable(new MemoryTable<LoginPage>());
            LoggingTargets = AddTable(new MemoryTable<LoggingTarget>());
            Modules = AddTable(new MemoryTable<Module>());
            Pages = AddTable(new MemoryTable<Page>());
            DashboardPages = AddTable(new MemoryTable<DashboardPage>());
            EventHubs = AddTable(new MemoryTable<EventHub>());
        }

        public ITable<AccessControl> AccessControls { get; private set; }
        /// <summary>
        /// This is the only table property with a public setter, so outside code can plug in its
        /// own ITable&lt;AppToken&gt;. The constructor leaves it null.
        /// </summary>
        public ITable<AppToken> AppTokens { get; set; }
        public ITable<AuthenticationMethod> AuthenticationMethods { get; private set; }
        public ITable<PSUBreakpoint> Breakpoints { get; private set; }
        public ITable<Dashboard> Dashboards { get; private set; }
        public ITable<DashboardComponent> DashboardComponents { get; private set; }
        public ITable<DashboardFramework> DashboardFrameworks { get; private set; }
        public ITable<DashboardLog> DashboardLogs { get; private set; }
        public ITable<Endpoint> Endpoints { get; private set; }
        public ITable<EndpointDocumentation> EndpointDocumentation { get; private set; }
        public ITable<ExecutionEnvironment> ExecutionEnvironments { get; private set; }
        /// <summary>
        /// Like the other tables the constructor skips, this one starts null, and its private
        /// setter means only this class can assign it.
        /// </summary>
        public ITable<GitStatus> GitStatus { get; private set; }
        public ITable<Computer> Computers { get; private set; }
        public ITable<FileAssociation> FileAssociations { get; private set; }
        public ITable<Folder> Folders { get; private set; }
        public ITable<HealthCheck> HealthChecks { get; private set; }
        public ITable<HotKey> HotKeys { get; private set; }
        public ITable<Identity> Identities { get; private set; }
        public ITable<LoggingTarget> LoggingTargets { get; private set; }
        public ITable<Job> Jobs { get; private set; }
        public ITable<JobFeedback> JobFeedback { get; private set; }
        public ITable<JobParameter> JobParameters { get; private set; }
        public ITable<JobPipelineOutput> JobPipelineOutput { get; private set; }
        public ITable<JobOutput> JobOutput { get; private set; }
        public ITable<License> Licenses { get; private set; }
        public ITable<PowerShellMiddleware> Middleware { get; private set; }
        public ITable<PowerShellVersion> PowerShellVersions { get; private set; }
        public ITable<ProtocolHandler> ProtocolHandlers { get; private set; }
        public ITable<PublishedFolder> PublishedFolders { get; private set; }
        public ITable<Schedule> Schedules { get; private set; }
        public ITable<Script> Scripts { get; private set; }
        public ITable<ScriptTag> ScriptTags { get; private set; }
        public ITable<Settings> Settings { get; private set; }
        public ITable<SystemEvent> SystemEvents { get; private set; }
        public ITable<Tag> Tags { get; private set; }
        public ITable<Terminal> Terminals { get; private set; }
        public ITable<TerminalInstance> TerminalInstances { get; private set; }
        public ITable<Translation> Translations { get; private set; }
        public ITable<RateLimitRule> RateLimitRules { get; private set; }
        public ITable<Role> Roles { get; private set; }
        public ITable<Variable> Variables { get; private set; }
        public ITable<DbVersion> DbVersions { get; private set; }
        public ITable<JobLog> JobLogs { get; private set; }
        /// <summary>
        /// It uses the same row type as JobPipelineOutput but is a separate property, so the two
        /// can hold different tables.
        /// </summary>
        public ITable<JobPipelineOutput> JobPipelineFiles { get; private set; }
        public ITable<Trigger> Triggers { get; private set; }
        public ITable<LoginPage> LoginPages { get; private set; }
        public ITable<Module> Modules { get; private set; }
        public ITable<Page> Pages { get; private set; }
        public ITable<DashboardPage> DashboardPages { get; private set; }
        public ITable<EventHub> EventHubs { get; private set; }

        /// <summary>
        /// Returns its argument unchanged. Its only effect is the compile-time check that T
        /// implements IModel, so every table built in the constructor holds model rows. Because the
        /// same instance comes back, each property holds exactly the MemoryTable created on its
        /// line.
        /// </summary>
        private ITable<T> AddTable<T>(ITable<T> table) where T: IModel
        {
            return table;
        }
    }
}
