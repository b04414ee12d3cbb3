/*
 * Wraps a LiteDB file database as a set of typed tables, one per model type. A static constructor
 * configures the process-wide BSON mapper once: reference properties become links into other
 * collections, some properties are kept out of storage, and log entries get short field names. The
 * constructor then opens one repository, builds a LiteDBTable for each model over it, and ensures
 * two case-insensitive indexes. Each LiteDBTable is either a root bound to the repository, which
 * starts a fresh query on every call, or a view that carries a query narrowed by Where or extended
 * by Include. Disposing the database closes the repository that every table shares.
 */
using System;
using System.Linq;
using LiteDB;
using PowerShellUniversal;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.IO;

namespace UniversalAutomation
{
    public class LiteDBv5Database : IDisposable
    {
        private string _connectionString;
        private LiteDB.LiteRepository _repository;

        /// <summary>
        /// Runs once, before the first use of this class. Because it writes to BsonMapper.Global,
        /// these mappings also apply to any other code in the process that uses the global mapper.
        /// A DbRef member is stored as the referenced document's id plus the named collection, so
        /// the target must be saved in that collection, and its other fields come back only when
        /// the query uses Include.
        /// </summary>
        static LiteDBv5Database()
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
            BsonMapper.Global.Entity<Job>().DbRef(x => x.Children, "job");
            BsonMapper.Global.Entity<Computer>().DbRef(x => x.Tags, "computerTag");
            BsonMapper.Global.Entity<ComputerTag>().DbRef(x => x.Computer, "computer");

            // Ignored members are neither written nor read back, so after a load they hold their
            // default values.
            BsonMapper.Global.Entity<Identity>().Ignore(m => m.Password);
            BsonMapper.Global.Entity<Identity>().Ignore(m => m.OldPassword);
            BsonMapper.Global.Entity<JobFeedback>().DbRef(x => x.Job, "job");
            BsonMapper.Global.Entity<JobFeedback>().DbRef(x => x.Identity, "identity");
            BsonMapper.Global.Entity<JobParameter>().DbRef(x => x.Job, "job");
            BsonMapper.Global.Entity<JobParameter>().DbRef(x => x.File, "file");
            BsonMapper.Global.Entity<JobParameter>().DbRef(x => x.Variable, "variable");
            BsonMapper.Global.Entity<JobParameter>().Ignore(m => m.FormValue);
            BsonMapper.Global.Entity<JobParameter>().Ignore(m => m.JsonData);
            BsonMapper.Global.Entity<JobPipelineOutput>().DbRef(x => x.Job, "job");
            BsonMapper.Global.Entity<JobPipelineOutput>().DbRef(x => x.File, "file");
            BsonMapper.Global.Entity<JobOutput>().DbRef(x => x.Job, "job");
            BsonMapper.Global.Entity<TerminalHistory>().DbRef(x => x.TerminalInstance, "terminalInstance");
            BsonMapper.Global.Entity<Notification>().DbRef(x => x.Dashboard, "dashboard");
            BsonMapper.Global.Entity<Notification>().DbRef(x => x.Identity, "identity");
            BsonMapper.Global.Entity<Notification>().DbRef(x => x.Job, "job");
            BsonMapper.Global.Entity<Notification>().DbRef(x => x.Script, "script");
            BsonMapper.Global.Entity<Upload>().Ignore(m => m.Data);
            BsonMapper.Global.Entity<Upload>().Ignore(m => m.RawData);
            // Short stored names make each log document smaller. Typed expressions are translated
            // to these names automatically, but raw BSON queries must use "_t", "_m" and "_l".
            BsonMapper.Global.Entity<LogEntry>().Field(m => m.TimeStamp, "_t");
            BsonMapper.Global.Entity<LogEntry>().Field(m => m.Message, "_m");
            BsonMapper.Global.Entity<LogEntry>().Field(m => m.Level, "_l");
            BsonMapper.Global.Entity<LogExport>().DbRef(x => x.Identity, "identity");
        }

        /// <summary>
        /// Keyed by model type. Values are stored as object because each table has a different
        /// generic type, and AddTable casts them back.
        /// </summary>
        private Dictionary<Type, object> _tables = new Dictionary<Type, object>();

        public LiteDBv5Database(string connectionString)
        {
            _connectionString = connectionString;
            SetupTables();
        }

        private void SetupTables()
        {
            // The file name is taken from the parsed connection string, so the folder check works
            // whether the string is a bare path or uses key=value pairs.
            var dbInfo = new FileInfo(new ConnectionString(_connectionString).Filename);

            if (!dbInfo.Directory.Exists)
            {
                // The parent folder is created first because opening the repository creates the
                // database file but not the directories above it.
                Directory.CreateDirectory(dbInfo.Directory.FullName);
            }

            _repository = new LiteRepository(_connectionString);

            // Every table shares this single repository. Root tables start their queries lazily,
            // so building them here reads nothing from the file.
            Activations = AddTable(new LiteDBTable<Activation>(_repository));
            Computers = AddTable(new LiteDBTable<Computer>(_repository));
            AppTokens = AddTable(new LiteDBTable<AppToken>(_repository));
            GitStatus = AddTable(new LiteDBTable<GitStatus>(_repository));
            GitSettings = AddTable(new LiteDBTable<GitSettings>(_repository));
            Files = AddTable(new LiteDBTable<PSUFile>(_repository));
            Identities = AddTable(new LiteDBTable<Identity>(_repository));
            Jobs = AddTable(new LiteDBTable<Job>(_repository));
            JobFeedback = AddTable(new LiteDBTable<JobFeedback>(_repository));
            JobParameters = AddTable(new LiteDBTable<JobParameter>(_repository));
            JobPipelineOutput = new LiteDBTable<JobPipelineOutput>(_repository);
            JobOutput = AddTable(new LiteDBTable<JobOutput>(_repository));
            Licenses = AddTable(new LiteDBTable<License>(_repository));
            Secrets = AddTable(new LiteDBTable<SecretVariable>(_repository));
            TerminalInstances = AddTable(new LiteDBTable<TerminalInstance>(_repository));
            TerminalHistories = AddTable(new LiteDBTable<TerminalHistory>(_repository));
            UserSessions = AddTable(new LiteDBTable<UserSession>(_repository));
            Uploads = AddTable(new LiteDBTable<Upload>(_repository));
            Notifications = AddTable(new LiteDBTable<Notification>(_repository));
            EventHubConnections = AddTable(new LiteDBTable<EventHubConnection>(_repository));
            HealthChecks = AddTable(new LiteDBTable<HealthCheck>(_repository));
            LogExports = AddTable(new LiteDBTable<LogExport>(_repository));
            VariableValues = AddTable(new LiteDBTable<VariableValue>(_repository));
            // Job logs are kept as text files in the file storage ("$/joblog/{Id}"), not in a collection.
            JobLogs = new JobLogStorage(_repository);
            // These types are registered without a public property; the registry still maps them
            // to a table.
            AddTable(new LiteDBTable<GitBundle>(_repository));
            AddTable(new LiteDBTable<ProductVersion>(_repository));
            AddTable(new LiteDBTable<ComputerTag>(_repository));


            // The indexes are built on lower-cased values, so case-insensitive lookups that use
            // the same LOWER expression can be served from the index. EnsureIndex does nothing
            // when the index already exists, so reopening the same file repeats this step without
            // error.
            _repository.Database.GetCollection<Identity>().EnsureIndex("Name", "LOWER($.Name)");
            _repository.Database.GetCollection<Job>().EnsureIndex("ScriptFullPath", "LOWER($.ScriptFullPath)");
        }

        /// <summary>
        /// The first table registered for a type wins. If a Job table is already registered, a
        /// second call returns that earlier instance, and the table passed in is neither stored nor
        /// returned.
        /// </summary>
        public ILiteDbTable<T> AddTable<T>(ILiteDbTable<T> table)
            where T : IModel
        {
            if (_tables.ContainsKey(typeof(T))) { return _tables[typeof(T)] as ILiteDbTable<T>; }
            _tables.Add(typeof(T), table);
            return table;
        }
        /// <summary>
        /// Every table built from this repository becomes unusable once this runs.
        /// </summary>
        public void Dispose()
        {
            _repository.Dispose();
        }

        public ILiteDbTable<Activation> Activations { get; private set; }
        public ILiteDbTable<AppToken> AppTokens { get; private set; }
        public ILiteDbTable<GitStatus> GitStatus { get; private set; }
        public ILiteDbTable<GitSettings> GitSettings { get; private set; }
        public ILiteDbTable<Computer> Computers { get; private set; }
        public ILiteDbTable<PSUFile> Files { get; private set; }
        public ILiteDbTable<Identity> Identities { get; private set; }
        public ILiteDbTable<Job> Jobs { get; private set; }
        public ILiteDbTable<JobFeedback> JobFeedback { get; private set; }
        public ILiteDbTable<JobParameter> JobParameters { get; private set; }
        public ILiteDbTable<JobPipelineOutput> JobPipelineOutput { get; private set; }
        public ILiteDbTable<JobOutput> JobOutput { get; private set; }
        public ILiteDbTable<License> Licenses { get; private set; }
        public ILiteDbTable<SecretVariable> Secrets { get; private set; }
        public ILiteDbTable<TerminalInstance> TerminalInstances { get; private set; }
        public ILiteDbTable<TerminalHistory> TerminalHistories { get; private set; }
        public ILiteDbTable<UserSession> UserSessions { get; private set; }
        public ILiteDbTable<Upload> Uploads { get; private set; }
        public ILiteDbTable<Notification> Notifications { get; private set; }
        public ILiteDbTable<EventHubConnection> EventHubConnections { get; private set; }
        public ILiteDbTable<HealthCheck> HealthChecks { get; private set; }
        public ILiteDbTable<LogExport> LogExports { get; private set; }

        public ILiteDbTable<VariableValue> VariableValues { get; private set; }
        public JobLogStorage JobLogs { get; private set; }
    }


    /// <summary>
    /// Built from a repository, this is a root table that can read, insert and delete. Built from a
    /// query, it is a view that only reads, because it holds no repository.
    /// </summary>
    public class LiteDBTable<T> : ILiteDbTable<T>, IUaQueryable<T>
            where T : IModel
    {
        /// <summary>
        /// Null on root tables. On views it is the narrowed or extended query returned by Where or
        /// Include.
        /// </summary>
        private readonly ILiteQueryable<T> _queryable;
        /// <summary>
        /// On a root table this creates a new query on every access, so filters never build up
        /// across calls.
        /// </summary>
        private ILiteQueryable<T> Queryable => _queryable ?? _liteRepository.Query<T>();
        private LiteRepository _liteRepository;

        public LiteDBTable(LiteRepository liteRepository)
        {
            _liteRepository = liteRepository;
        }

        public LiteDBTable(ILiteQueryable<T> queryable)
        {
            _queryable = queryable;
        }

        /// <summary>
        /// Deletes by the item's Id. Only a root table has a repository to do this.
        /// </summary>
        public void Delete(T item)
        {
            _liteRepository.Delete<T>(item.Id);
        }

        /// <summary>
        /// Returns a fully loaded array, not a lazy sequence, so later changes to the collection do
        /// not show up in the result.
        /// </summary>
        public IEnumerable<T> Get()
        {
            return ToArray();
        }

        /// <summary>
        /// The same instance is returned, so any id that LiteDB assigns during the insert can be
        /// read from the returned object.
        /// </summary>
        public T Insert(T item)
        {
            _liteRepository.Insert<T>(item);
            return item;
        }

        public int Count()
        {
            return Queryable.Count();
        }

        public ValueTask<int> CountAsync()
        {
            throw new NotSupportedException();
        }

        public ValueTask<int> CountAsync(Expression<Func<T, bool>> predicate)
        {
            throw new NotSupportedException();
        }

        public bool Exists()
        {
            return Queryable.Exists();
        }

        /// <summary>
        /// Throws when nothing matches. FirstOrDefault returns the default value instead.
        /// </summary>
        public T First()
        {
            return Queryable.First();
        }

        public T FirstOrDefault()
        {
            return Queryable.FirstOrDefault();
        }

        /// <summary>
        /// On a root table, the predicate becomes part of the LiteDB query and runs in the engine.
        /// On a view, the view's rows are loaded and the compiled predicate is tested in memory, so
        /// the view's query is not extended.
        /// </summary>
        public T FirstOrDefault(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            return _queryable == null
                ? _liteRepository.Query<T>().Where(predicate).FirstOrDefault()
                : _queryable.ToEnumerable().FirstOrDefault(predicate.Compile());
        }

        public T[] ToArray()
        {
            return Queryable.ToArray();
        }

        public IEnumerable<T> ToEnumerable()
        {
            return Queryable.ToEnumerable();
        }

        public List<T> ToList()
        {
            return Queryable.ToList();
        }
        /// <summary>
        /// Wraps the result in a new view. When called on a root table, the root is not narrowed,
        /// because Queryable gave it a fresh query.
        /// </summary>
        IUaQueryable<T> IUaQueryable<T>.Where(Expression<Func<T, bool>> predicate)
        {
            return new LiteDBTable<T>(Queryable.Where(predicate));
        }

        public ValueTask<IUaQueryable<T>> WhereAsync(Expression<Func<T, bool>> predicate)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<T> Query(Expression<Func<T, bool>> predicate)
        {
            throw new NotSupportedException();
        }

        public Task<QueryResult<T>> QueryAsync(Func<IQueryable<T>, Task<QueryResult<T>>> process)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<T2>> QueryAsync<T2>(Func<IQueryable<T>, Task<IEnumerable<T2>>> process)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The returned view loads the referenced document for this DbRef member instead of leaving
        /// only its id filled in.
        /// </summary>
        IUaQueryable<T> IUaQueryable<T>.Include<T1>(Expression<Func<T, T1>> dbref)
        {
            return new LiteDBTable<T>(Queryable.Include(dbref));
        }

        /// <summary>
        /// Any value other than Ascending sorts in descending order.
        /// </summary>
        public IEnumerable<T> Page<K>(Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take)
        {
            if (orderDirection == OrderDirection.Ascending)
            {
                // Sorting, skipping and taking all run in memory after the whole current query has
                // been loaded. For example, skip 20 and take 10 return the 21st to 30th items in
                // sorted order. ToList loads the page before it is returned.
                return Queryable.ToEnumerable().OrderBy(orderBy.Compile()).Skip(skip).Take(take).ToList();
            }

            return Queryable.ToEnumerable().OrderByDescending(orderBy.Compile()).Skip(skip).Take(take).ToList();
        }

        public Task<IEnumerable<T>> PageAsync<K>(Expression<Func<T, bool>> predicate, Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The predicate is applied to this table's current query, so on a view it must also match
        /// the earlier filters. The view's query itself is left unchanged.
        /// </summary>
        public bool Exists(Expression<Func<T, bool>> predicate)
        {
            // On a root table this runs as an engine-side query. On a view it stops at the first
            // matching row it loads.
            return _queryable == null
                ? _liteRepository.Query<T>().Where(predicate).Exists()
                : _queryable.ToEnumerable().Any(predicate.Compile());
        }
    }

    /// <summary>
    /// Adds a full read and an insert to the shared query interface. Only root tables built from a
    /// repository can insert.
    /// </summary>
    public interface ILiteDbTable<T> : IUaQueryable<T>
            where T : IModel
    {
        IEnumerable<T> Get();
        T Insert(T item);
    }
}
