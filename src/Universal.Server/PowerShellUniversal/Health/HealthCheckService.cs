/*
 * Runs built-in and script-based health checks on the current node and stores each result as that
 * node's new current HealthCheck row. RunChecksOnAllNodes enqueues one Hangfire RunChecks job per
 * known computer, on that computer's queue, so each node checks itself. For a built-in check, a
 * CustomHealthCheck record with BuiltIn set and the same Name can disable it or supply its
 * options. Records with BuiltIn false define extra checks whose scripts run in PowerShell. Error
 * results from built-in checks also raise a HealthCheckFailed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UniversalAutomation;

namespace PowerShellUniversal.Health
{
    /// <summary>
    /// As a singleton, the check list below is built once per process and reused by every run.
    /// </summary>
    [Service(typeof(IHealthCheckService), ServiceLifetime.Singleton)]
    public class HealthCheckService : IHealthCheckService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<HealthCheckService> _logger;
        /// <summary>
        /// The order of this list is the order in which checks run and their results are inserted.
        /// </summary>
        private readonly List<IHealthCheck> _healthChecks = new List<IHealthCheck>();

        public HealthCheckService(IServiceProvider serviceProvider, ILogger<HealthCheckService> logger)
        {
            _serviceProvider = serviceProvider;

            // IIS WebSocket and CPU checks are added only on Windows. The other checks rely on
            // their Windows/Unix flags and ShouldCheck at run time.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _healthChecks.Add(new IisWebSocketCheck());
                _healthChecks.Add(new CpuUsageCheck());
            }

            _healthChecks.Add(new MemoryCheck());
            _healthChecks.Add(new DiskSpaceCheck());
            _healthChecks.Add(new PsScriptAnalyzerCheck());
            _healthChecks.Add(new ForwardTokenCheck());
            _healthChecks.Add(new ConflictingModuleCheck());
            _healthChecks.Add(new MissingEnvironment());
            _healthChecks.Add(new BlockedFileCheck());
            _healthChecks.Add(new DeprecationCheck());
            _logger = logger;
        }

        public void RunChecksOnAllNodes()
        {
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var computers = db.Computers.Get();
            

            foreach (var computer in computers)
            {
                // ToHangfireQueueName turns the computer name into a queue name, so the job is
                // picked up on that node and records that node's results.
                var queueName = computer.Name.ToHangfireQueueName();
                BackgroundJob.Enqueue<HealthCheckService>(queueName, m => m.RunChecks());
            }
        }

        public void RunChecks()
        {
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var nodeNameService = scope.ServiceProvider.GetRequiredService<INodeNameService>();

            foreach (var healthCheck in _healthChecks)
            {
                // When no matching record exists, custom is null: the check runs, and it receives
                // null options.
                var custom = db.Get<CustomHealthCheck>().FirstOrDefault(m => m.Name == healthCheck.Name && m.BuiltIn == true);

                if (custom?.Disabled == true)
                {
                    continue;
                }

                // Windows requires the Windows flag, while Linux and macOS both require the Unix
                // flag.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !healthCheck.Windows)
                {
                    continue;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && !healthCheck.Unix)
                {
                    continue;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && !healthCheck.Unix)
                {
                    continue;
                }
                
                // ShouldCheck and Check get the root provider, not this scope's, so checks that
                // need scoped services create their own scope.
                if (healthCheck.ShouldCheck(_serviceProvider) == false)
                {
                    continue;
                }

                HealthCheck check;

                try
                {
                    _logger.LogInformation("Running health check: " + healthCheck.Name);
                    check = healthCheck.Check(_serviceProvider, custom?.Options);

                    // Unknown skips storage entirely, so the previous current row for this check
                    // stays in place.
                    if (check.Status == HealthCheckLevel.Unknown)
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as the one rethrown by CpuUsageCheck, is stored as an
                    // Error result so the remaining checks still run.
                    _logger.LogError(ex, "Health check failed: " + ex.Message);
                    check = new HealthCheck() { Status = HealthCheckLevel.Error, Message = "Health check failed: " + ex.Message };
                }

                // The previous current row for this name and node is demoted before the new one is
                // inserted. Only the newest row is marked current, and older rows stay as history.
                var existing = db.GetTable<HealthCheck>().Where(m => m.Name == healthCheck.Name && m.Computer == nodeNameService.GetNodeName() && m.Current == true).FirstOrDefault();
                if (existing != null)
                {
                    existing.Current = false;
                    db.Update(existing);
                }

                check.Name = healthCheck.Name;
                check.TimeStamp = DateTime.UtcNow;
                check.Computer = nodeNameService.GetNodeName();
                check.Current = true;

                db.Insert(check);

                // Only built-in results raise HealthCheckFailed; the custom loop below stores
                // results without an event.
                if (check.Status == HealthCheckLevel.Error)
                {
                    scope.ServiceProvider.GetRequiredService<UniversalAutomation.IJobService>()
                        .TriggerEvent(EventType.HealthCheckFailed, check, "data", false);
                }
            }

            // Custom checks have no ShouldCheck and no Unknown skipping. DisableWindows and
            // DisableUnix are their only platform filters, and macOS follows DisableUnix.
            foreach (var customHealthCheck in db.Get<CustomHealthCheck>().Where(m => m.BuiltIn == false && m.Disabled == false))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && customHealthCheck.DisableWindows)
                {
                    continue;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && customHealthCheck.DisableUnix)
                {
                    continue;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && customHealthCheck.DisableUnix)
                {
                    continue;
                }

                HealthCheck check;
                try
                {
                    _logger.LogInformation("Running health check: " + customHealthCheck.Name);
                    using var customHealthPs = PowerShell.Create();
                    customHealthPs.AddScript(customHealthCheck.ScriptBlock);
                    // Only the first HealthCheck the script outputs is used. A script that outputs
                    // none is recorded as Ok.
                    check = customHealthPs.Invoke<HealthCheck>().FirstOrDefault() ?? new HealthCheck()
                    {
                        Status = HealthCheckLevel.Ok,
                        Message = "Health check succeeded."
                    };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Health check failed: " + ex.Message);
                    check = new HealthCheck() { Status = HealthCheckLevel.Error, Message = "Health check failed: " + ex.Message };
                }

                // Results use the same demote-then-insert step as built-ins, keyed by the custom
                // check's Name and this node.
                var existing = db.GetTable<HealthCheck>().Where(m => m.Name == customHealthCheck.Name && m.Computer == nodeNameService.GetNodeName() && m.Current == true).FirstOrDefault();
                if (existing != null)
                {
                    existing.Current = false;
                    db.Update(existing);
                }

                check.Name = customHealthCheck.Name;
                check.TimeStamp = DateTime.UtcNow;
                check.Computer = nodeNameService.GetNodeName();
                check.Current = true;

                db.Insert(check);
            }
        }
    }
}
