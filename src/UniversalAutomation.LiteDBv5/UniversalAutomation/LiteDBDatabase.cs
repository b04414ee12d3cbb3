/*
 * Builds the data layer over one LiteDB file. A static constructor configures the process-wide
 * BsonMapper, and every constructor resolves a connection string, used as the database file path,
 * before calling SetupTables. SetupTables opens one LiteRepository and creates the tables, some
 * backed by LiteDB collections or file storage on that repository and others by MemoryTable. Most
 * tables are also registered in a type-keyed map so the generic Insert, Delete, Update and Get<T>
 * can route by model type. Seed and FailOrphanedJobs repair stored data through these tables, and
 * Dispose closes the shared repository.
 */
using System;
using System.IO;
using System.Collections.Generic;
using LiteDB;
using PowerShellUniversal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace UniversalAutomation
{
    public class LiteDBDatabase : IDatabase
    {
        /// <summary>
        /// Runs once before the type is first used and changes BsonMapper.Global, so these mappings
        /// apply to all LiteDB mapping in the process. DbRef stores the referenced object as a
        /// reference into the named collection instead of embedding it, which is why queries use
        /// Include to load, for example, Identity.Role.
        /// </summary>
        static LiteDBDatabase()
        {
            BsonMapper.Global.Entity<AppToken>().DbRef(x => x.Identity, "identity");
            BsonMapper.Global.Entity<AppToken>().DbRef(x => x.CreatedBy, "identity");

            BsonMapper.Global.Entity<Job>().DbRef(x => x.Parameters, "jobParameter");
            BsonMapper.Global.Entity<Job>().DbRef(x => x.ParentJob, "job");
            BsonMapper.Global.Entity<Job>().DbRef(x => x.Identity, "identity");
            BsonMapper.Global.Entity<Job>().DbRef(x => x.JobOutput, "jobOutput");
            BsonMapper.Global.Entity<Job>().DbRef(x => x.AppToken, "appToken");
            BsonMapper.Global.Entity<Job>().DbRef(x => x.Computer, "computer");
            BsonMapper.Global.Entity<Job>().DbRef(x => x.Script, "script");

            BsonMapper.Global.Entity<Identity>().DbRef(x => x.Role, "role");

            BsonMapper.Global.Entity<JobFeedback>().DbRef(x => x.Job, "job");
            BsonMapper.Global.Entity<JobFeedback>().DbRef(x => x.Identity, "identity");

            BsonMapper.Global.Entity<JobParameter>().DbRef(x => x.Job, "job");
            BsonMapper.Global.Entity<JobParameter>().DbRef(x => x.Variable, "variable");

            BsonMapper.Global.Entity<JobPipelineOutput>().DbRef(x => x.Job, "job");

            BsonMapper.Global.Entity<JobOutput>().DbRef(x => x.Job, "job");

            // Field sets the document field name of a member explicitly, here to its own C# name.
            BsonMapper.Global.Entity<Notification>().Field(x => x.CreatedTime, nameof(Notification.CreatedTime));

            BsonMapper.Global.Entity<Notification>().DbRef(x => x.Dashboard, "dashboard");
            BsonMapper.Global.Entity<Notification>().DbRef(x => x.Identity, "identity");
            BsonMapper.Global.Entity<Notification>().DbRef(x => x.Job, "job");
            BsonMapper.Global.Entity<Notification>().DbRef(x => x.Script, "script");
            BsonMapper.Global.Entity<Notification>().Field(x => x.Title, nameof(Notification.Title));
            BsonMapper.Global.Entity<Notification>().Field(x => x.Description, nameof(Notification.Description));

            // Data and RawData are left out of the stored Upload document.
            BsonMapper.Global.Entity<Upload>().Ignore(m => m.Data);
            BsonMapper.Global.Entity<Upload>().Ignore(m => m.RawData);
        }

        private string _connectionString;
        private LiteRepository _repository;
        /// <summary>
        /// Maps a model type to its table for the generic methods; it is filled only through
        /// AddTable.
        /// </summary>
        private Dictionary<Type, object> _tables = new Dictionary<Type, object>();
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// The constructors differ only in where the connection string comes from;
        /// _connectionString must be set before SetupTables because it becomes the database file
        /// name.
        /// </summary>
        public LiteDBDatabase(IServiceProvider serviceProvider, string connectionString)
        {
            _serviceProvider = serviceProvider;
            _connectionString = connectionString;
            SetupTables();
        }

        public LiteDBDatabase(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // GetRequiredService throws if no IConfigurationService is registered.
            var configuration = serviceProvider.GetRequiredService<IConfigurationService>();

            _connectionString = configuration.GetSetting(ConfigurationSetting.DatabaseConnectionString);
            SetupTables();
        }

        public LiteDBDatabase(IConfigurationService service, IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _connectionString = service.GetSetting(ConfigurationSetting.DatabaseConnectionString);
            SetupTables();
        }

        /// <summary>
        /// Leaves _serviceProvider null.
        /// </summary>
        public LiteDBDatabase(string connectionString)
        {
            _connectionString = connectionString;
            SetupTables();
        }

        private void SetupTables()
        {
            // This one repository, opened in exclusive mode, is shared by every LiteDBTable and
            // both file storages.
            _repository = new LiteRepository(new ConnectionString()
            {
                Filename = _connectionString,
                Mode = LiteDB.FileMode.Exclusive
            });

            // MemoryTable types are not kept in this repository; only LiteDBTable and the two file
            // storages read and write the LiteDB file.
            AccessControls = AddTable(new MemoryTable<AccessControl>());
            AppTokens = AddTable(new LiteDBTable<AppToken>(_repository));
            AuthenticationMethods = AddTable(new MemoryTable<AuthenticationMethod>());
            Dashboards = AddTable(new MemoryTable<Dashboard>());
            DashboardComponents = AddTable(new MemoryTable<DashboardComponent>());
            DashboardFrameworks = AddTable(new MemoryTable<DashboardFramework>());
            DashboardLogs = AddTable(new MemoryTable<DashboardLog>());
            Endpoints = AddTable(new MemoryTable<Endpoint>());
            Computers = AddTable(new MemoryTable<Computer>());
            GitStatus = AddTable(new LiteDBTable<GitStatus>(_repository));
            ExecutionEnvironments = AddTable(new MemoryTable<ExecutionEnvironment>());
            Folders = AddTable(new MemoryTable<Folder>());
            Identities = AddTable(new LiteDBTable<Identity>(_repository));
            Jobs = AddTable(new LiteDBTable<Job>(_repository));
            JobFeedback = AddTable(new LiteDBTable<JobFeedback>(_repository));
            // Job logs are stored as text files in LiteDB file storage rather than as collection
            // documents.
            JobLogs = AddTable(new JobLogStorage(_repository));
            JobParameters = AddTable(new LiteDBTable<JobParameter>(_repository));
            // Assigned without AddTable, as is JobPipelineFiles, so _tables has no
            // JobPipelineOutput entry and the generic methods raise KeyNotFoundException for that
            // type; both tables share that model type, and registering both would throw.
            JobPipelineOutput = new LiteDBTable<JobPipelineOutput>(_repository);
            JobOutput = AddTable(new LiteDBTable<JobOutput>(_repository));
            Licenses = AddTable(new MemoryTable<License>());
            Modules = AddTable(new MemoryTable<Module>());
            Pages = AddTable(new MemoryTable<Page>());
            PublishedFolders = AddTable(new MemoryTable<PublishedFolder>());
            Settings = AddTable(new MemoryTable<Settings>());
            Schedules = AddTable(new MemoryTable<Schedule>());
            Scripts = AddTable(new MemoryTable<Script>());
            ScriptTags = AddTable(new MemoryTable<ScriptTag>());
            Tags = AddTable(new LiteDBTable<Tag>(_repository));
            Terminals = AddTable(new MemoryTable<Terminal>());
            TerminalInstances = AddTable(new LiteDBTable<TerminalInstance>(_repository));
            RateLimitRules = AddTable(new MemoryTable<RateLimitRule>());
            Roles = AddTable(new MemoryTable<Role>());
            Uploads = AddTable(new LiteDBTable<Upload>(_repository));
            Variables = AddTable(new MemoryTable<Variable>());
            DbVersions = AddTable(new LiteDBTable<DbVersion>(_repository));
            JobPipelineFiles = new JobPipelineOutputStorage(_repository);
            Triggers = AddTable(new MemoryTable<Trigger>());
            LoginPages = AddTable(new MemoryTable<LoginPage>());
            Notifications = AddTable(new LiteDBTable<Notification>(_repository));
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a second table is registered for the same
        /// type. Returning the table lets a property be assigned and registered in one step.
        /// </summary>
        private ITable<T> AddTable<T>(ITable<T> table) where T : IModel
        {
            _tables.Add(typeof(T), table);
            return table;
        }

        public void FailOrphanedJobs()
        {
            // Marks jobs that are still Queued, Starting or Running as Failed. ToArray collects
            // the matches before any Update changes the status being filtered on.
            foreach ( var job in Jobs.Where(m => m.Status == JobStatus.Queued || m.Status == JobStatus.Running || m.Status == JobStatus.Starting).ToArray() )
            {
                job.Status = JobStatus.Failed;
                job.StatusDescription = "This job was running while the server stopped and did not complete.";
                Jobs.Update(job);
            }

            foreach ( var dashboard in Dashboards.Get())
            {
                // Every dashboard is reset to Stopped, whatever its recorded status.
                dashboard.Status = DashboardStatus.Stopped;
                Dashboards.Update(dashboard);
            }
        }

        public void Seed()
        {
            // Treats the connection string as a file path and creates its parent folder if it is
            // missing; for "data/db.litedb", the folder "data" is created.
            var file = new FileInfo(_connectionString);

            if ( file.Directory.Exists == false)
            {
                Directory.CreateDirectory(file.Directory.FullName);
            }

            // One-time upgrade guarded by a DbVersion record. Raw Job documents whose Credential
            // is not a string, such as null, get an empty string, and then version 151 is recorded
            // so later Seed calls skip this block.
            if (DbVersions.Where(m => m.DatabaseVersion == 151).Exists() == false)
            {
                var job = this._repository.Database.GetCollection("Job");
                var documents = job.FindAll();
                foreach ( var document in documents)
                {
                    if (document["Credential"].IsString == false)
                    {
                        document.Set("Credential", string.Empty);
                        job.Update(document);
                    }
                }

                DbVersions.Insert(new DbVersion
                {
                    UpgradeDate = DateTime.UtcNow,
                    DatabaseVersion = 151
                });
            }

            // Populate role names on identities that lack one
            foreach ( var identity in Identities.Include(m => m.Role).Where(m => m.RoleName == null).ToArray() )
            {
                // Include loads the referenced Role so its Name is available; an identity without
                // a Role keeps a null RoleName and matches this query again on the next Seed.
                identity.RoleName = identity.Role?.Name ?? null;
                Identities.Update(identity);
            }

            // Populate the script path on jobs that lack one
            foreach (var job in Jobs.Where(m => m.ScriptFullPath == null).ToArray())
            {
                // Reads the Script collection in the LiteDB file directly through the repository,
                // since Scripts here is a MemoryTable; a job whose script is not found keeps a
                // null ScriptFullPath and is checked again on every Seed.
                var script = _repository.Query<Script>().Where(m => m.Id == job.Script.Id).FirstOrDefault();

                if (script != null)
                {
                    job.ScriptFullPath = script.FullPath;
                    Jobs.Update(job);
                }
            }
        }

        public void Dispose()
        {
            // Closes the repository that all LiteDB-backed tables and file storages share.
            _repository.Dispose();
        }
        /// <summary>
        /// Routes by the compile-time type T, not the runtime type, and a type missing from _tables
        /// throws KeyNotFoundException. The as-cast does not yield null for registered types,
        /// because AddTable stores an ITable&lt;T&gt; under typeof(T).
        /// </summary>
        public void Insert<T>(T item) where T : IModel
        {
            (_tables[typeof(T)] as ITable<T>).Insert(item);
        }

        public void Delete<T>(T item) where T : IModel
        {
            (_tables[typeof(T)] as ITable<T>).Delete(item);
        }

        public void Update<T>(T item) where T : IModel
        {
            (_tables[typeof(T)] as ITable<T>).Update(item);
        }

        public IEnumerable<T> Get<T>() where T : IModel
        {
            return (_tables[typeof(T)] as ITable<T>).Get();
        }

        /// <summary>
        /// Properties set in SetupTables through AddTable refer to the same object that _tables
        /// holds for that type.
        /// </summary>
        public ITable<AccessControl> AccessControls { get; private set; }
        public ITable<AppToken> AppTokens { get; private set; }
        public ITable<AuthenticationMethod> AuthenticationMethods { get; private set; }
        public ITable<Dashboard> Dashboards { get; private set; }
        public ITable<DashboardComponent> DashboardComponents { get; private set; }
        public ITable<DashboardFramework> DashboardFrameworks { get; private set; }
        public ITable<DashboardLog> DashboardLogs { get; private set; }
        public ITable<Endpoint> Endpoints { get; private set; }
        public ITable<ExecutionEnvironment> ExecutionEnvironments { get; private set; }
        public ITable<GitStatus> GitStatus { get; private set; }
        public ITable<Computer> Computers { get; private set; }
        public ITable<Folder> Folders { get; private set; }
        public ITable<Identity> Identities { get; private set; }
        public ITable<Job> Jobs { get; private set; }
        public ITable<JobFeedback> JobFeedback { get; private set; }
        public ITable<JobParameter> JobParameters { get; private set; }
        public ITable<JobPipelineOutput> JobPipelineOutput { get; private set; }
        public ITable<JobOutput> JobOutput { get; private set; }
        public ITable<License> Licenses { get; private set; }
        public ITable<Module> Modules { get; private set; }
        public ITable<Page> Pages { get; private set; }
        public ITable<PowerShellVersion> PowerShellVersions { get; private set; }
        public ITable<PublishedFolder> PublishedFolders { get; private set; }
        public ITable<Schedule> Schedules { get; private set; }
        public ITable<Script> Scripts { get; private set; }
        public ITable<ScriptTag> ScriptTags { get; private set; }
        public ITable<Settings> Settings { get; private set; }
        public ITable<Tag> Tags { get; private set; }
        public ITable<Terminal> Terminals { get; private set; }
        public ITable<TerminalInstance> TerminalInstances { get; private set; }
        public ITable<RateLimitRule> RateLimitRules { get; private set; }
        public ITable<Role> Roles { get; private set; }
        public ITable<Upload> Uploads { get; private set; }
        public ITable<Variable> Variables { get; private set; }
        public ITable<DbVersion> DbVersions { get; private set; }
        public ITable<JobLog> JobLogs { get; private set; }
        /// <summary>
        /// Uses the same model type as JobPipelineOutput, but stores the output as text files
        /// through JobPipelineOutputStorage.
        /// </summary>
        public ITable<JobPipelineOutput> JobPipelineFiles { get; private set; }
        public ITable<Trigger> Triggers { get; private set; }
        public ITable<LoginPage> LoginPages { get; private set; }
        public ITable<Notification> Notifications { get; private set; }
    }
}
