/*
 * Builds GrpcJobProcess objects from one set of services given to the constructor; every Create
 * call hands the same services to the new process, plus a logger made for it and the caller's
 * persistent flag.
 */
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation;

namespace PowerShellUniversal.Automation
{
    public class GrpcJobProcessFactory
    {
        /// <summary>
        /// Used twice per Create: once to make the new process's own logger, and once passed along
        /// whole.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        private readonly IConfigurationService _configurationService;
        private readonly IJobProcessManager _jobProcessManager;
        private readonly IDatabase _database;
        private readonly IProcessManagerFactory _processManagerFactory;

        public GrpcJobProcessFactory(ILoggerFactory loggerFactory, IConfigurationService configurationService, IJobProcessManager jobProcessManager, IDatabase database, IProcessManagerFactory processManagerFactory)
        {
            _loggerFactory = loggerFactory;
            _configurationService = configurationService;
            _jobProcessManager = jobProcessManager;
            _database = database;
            _processManagerFactory = processManagerFactory;
        }

        /// <summary>
        /// Makes a fresh process on each call, and nothing is cached.
        /// </summary>
        public GrpcJobProcess Create(bool persistent)
        {
            return new GrpcJobProcess(_loggerFactory.CreateLogger<GrpcJobProcess>(), _loggerFactory, _configurationService, _jobProcessManager, _database, _processManagerFactory, persistent);
        }
    }
}
