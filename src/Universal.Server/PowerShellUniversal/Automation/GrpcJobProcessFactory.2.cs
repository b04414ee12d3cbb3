/*
 * Builds GrpcJobProcess instances from a fixed set of injected services, so callers only choose
 * whether each process is persistent. The constructor stores the services once, and Create hands
 * all of them, plus a newly created logger, to every process it builds.
 */
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation;

namespace PowerShellUniversal.Automation
{
    public class GrpcJobProcessFactory
    {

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
        /// Each call constructs a new instance, and the factory keeps no reference to it, so the
        /// caller owns the returned process.
        /// </summary>
        public GrpcJobProcess Create(bool persistent)
        {
            return new GrpcJobProcess(_loggerFactory.CreateLogger<GrpcJobProcess>(), _loggerFactory, _configurationService, _jobProcessManager, _database, _processManagerFactory, persistent);

        }


    }

}
