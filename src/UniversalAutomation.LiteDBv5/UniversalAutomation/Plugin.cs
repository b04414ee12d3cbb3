/*
 * Registers a plugin whose single database feature hands out LiteDB-backed databases and points
 * Hangfire at in-memory job storage. The feature is flagged as a singleton, and its database setup
 * hook does nothing.
 */
using System;
using System.Collections.Generic;
using LiteDB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Hangfire;
using Hangfire.MemoryStorage;


namespace UniversalAutomation
{
    public class Plugin : IPlugin
    {
        public string Name => "LiteDB v4";

        public string Version => "1.0";

        public string Description => "LiteDB v4 support for PowerShell Universal";

        public IEnumerable<IFeature> Features => new IFeature[] { new DatabaseFeature() };
    }

    public class DatabaseFeature : IDatabaseFeature, IHangfireFeature
    {  
        public bool Singleton => true;

        public void InitializeDatabase(IConfiguration configuration)
        {           
        }

        public void ConfigureHangfire(IServiceCollection serviceProvider, IConfiguration configuration)
        {
            // Hangfire jobs are kept in process memory with a 24-hour fetch timeout, so queued
            // jobs do not survive a process restart.
            GlobalConfiguration.Configuration.UseMemoryStorage(new MemoryStorageOptions { FetchNextJobTimeout = TimeSpan.FromHours(24) });
        }

        public IDatabase GetDatabase(IServiceProvider serviceProvider, string connectionString)
        {
            // A new database object is built from the service provider and connection string on
            // each call.
            return new LiteDBDatabase(serviceProvider, connectionString);
        }
    }
}
