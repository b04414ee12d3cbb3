/*
 * Keeps one in-memory table per model type in a type-keyed map, seeded in the constructor and
 * looked up by generic type afterwards. Callers register or fetch a table through the generic
 * methods, which key on the type argument rather than on the table's runtime type. ClearCache fans
 * out to every registered table that is itself cacheable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PowerShellUniversal.Models.Workflows;
using IModel = PowerShellUniversal.IModel;

namespace PowerShellUniversal
{
    public class ConfigurationFileDatabase : IConfigurationFileDatabase, ICacheable
    {
        /// <summary>
        /// Values are ITable&lt;T&gt; stored as object under typeof(T); AddTable is the only
        /// writer, so the casts in the lookup methods match the key they were stored under.
        /// </summary>
        private Dictionary<Type, object> _tables = new Dictionary<Type, object>();

        /// <summary>
        /// Registers one empty memory table per model type; because this runs first, a later
        /// AddTable for any of these types returns the existing table instead of the one passed in.
        /// </summary>
        public ConfigurationFileDatabase()
        {
            AddTable<PSUBreakpoint>(new MemoryTable<PSUBreakpoint>());
            AddTable<DashboardComponent>(new MemoryTable<DashboardComponent>());
            AddTable<DashboardFramework>(new MemoryTable<DashboardFramework>());
            AddTable<RateLimitRule>(new MemoryTable<RateLimitRule>());
            AddTable<Translation>(new MemoryTable<Translation>());
            AddTable<LoginPage>(new MemoryTable<LoginPage>());
            AddTable<LoggingTarget>(new MemoryTable<LoggingTarget>());
            AddTable<Module>(new MemoryTable<Module>());
            AddTable<DashboardPage>(new MemoryTable<DashboardPage>());
            AddTable<CustomHealthCheck>(new MemoryTable<CustomHealthCheck>());
            AddTable<ConfigError>(new MemoryTable<ConfigError>());
            AddTable<Script>(new MemoryTable<Script>());
            AddTable<AuthenticationMethod>(new MemoryTable<AuthenticationMethod>());
            AddTable<Role>(new MemoryTable<Role>());
            AddTable<Tag>(new MemoryTable<Tag>());
            AddTable<PowerShellMiddleware>(new MemoryTable<PowerShellMiddleware>());
            AddTable<Branding>(new MemoryTable<Branding>());
            AddTable<PublishedFolder>(new MemoryTable<PublishedFolder>());
            AddTable<PortalComponent>(new MemoryTable<PortalComponent>());
            AddTable<EventHub>(new MemoryTable<EventHub>());
            AddTable<Terminal>(new MemoryTable<Terminal>());
            AddTable<ComputerGroup>(new MemoryTable<ComputerGroup>());
            AddTable<Settings>(new MemoryTable<Settings>());
            AddTable<ExecutionEnvironment>(new MemoryTable<ExecutionEnvironment>());
            AddTable<Schedule>(new MemoryTable<Schedule>());
            AddTable<Trigger>(new MemoryTable<Trigger>());
            AddTable<EndpointDocumentation>(new MemoryTable<EndpointDocumentation>());
            AddTable<Endpoint>(new MemoryTable<Endpoint>());
            AddTable<Dashboard>(new MemoryTable<Dashboard>());
            AddTable<Folder>(new MemoryTable<Folder>());
            AddTable<Variable>(new MemoryTable<Variable>());
            AddTable<Vault>(new MemoryTable<Vault>());
            AddTable<Workflow>(new MemoryTable<Workflow>());
            AddTable<AccessControl>(new MemoryTable<AccessControl>());
            AddTable<HotKey>(new MemoryTable<HotKey>());
            AddTable<ProtocolHandler>(new MemoryTable<ProtocolHandler>());
            AddTable<FileAssociation>(new MemoryTable<FileAssociation>());
            AddTable<SystemEvent>(new MemoryTable<SystemEvent>());
        }

        /// <summary>
        /// First registration wins: if a table for T is already present the argument is discarded
        /// and the stored table is returned, so callers should use the return value rather than
        /// their own instance.
        /// </summary>
        public ITable<T> AddTable<T>(ITable<T> table) where T : IModel
        {
            if (_tables.ContainsKey(typeof(T)))
            {
                return _tables[typeof(T)] as ITable<T>;
            }
            else
            {
                _tables.Add(typeof(T), table);
                return table;
            }

        }

        /// <summary>
        /// Returns null rather than throwing when no table for T has been registered.
        /// </summary>
        public ITable<T> GetTable<T>() where T : IModel
        {
            if (!_tables.ContainsKey(typeof(T)))
            {
                return null;
            }

            return _tables[typeof(T)] as ITable<T>;
        }

        /// <summary>
        /// Checks the exact type key, so a base class or interface of a registered model type does
        /// not match.
        /// </summary>
        public bool Contains(Type type) => _tables.ContainsKey(type);

        public void ClearCache()
        {
            // Only tables that implement ICacheable are cleared; the rest are skipped without
            // error.
            foreach (var item in _tables.Values.OfType<ICacheable>())
            {
                item.ClearCache();
            }
        }
    }
}
