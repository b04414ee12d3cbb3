/*
 * Runs one job's script in a child process and talks to it over gRPC on localhost in both
 * directions. ExecuteScript checks the run-as credential, starts a gRPC server whose IJobAgent
 * service is the callback, and records that server's port on the job. It then starts the process,
 * waits for its handshake, and connects back to the port the process reported in order to call
 * IJobServer. It polls for a result every 100 ms until the script stops running, samples memory
 * every 5 seconds and kills a process that goes over the memory limit. The fields hold that run's
 * server, channels, client and process, which CancelJobAsync uses and both Dispose methods tear
 * down.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using Json = Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;
using System.Linq;

using Grpc.Net.Client;
using Grpc.Core;
using ProtoBuf.Grpc.Server;
using ProtoBuf.Grpc.Client;

namespace UniversalAutomation.Services
{
    public class GrpcExecutionService : IExecutionService, IDisposable, IAsyncDisposable
    {
        private ILogger<GrpcExecutionService> _logger;
        private IConfigurationService _configurationService;
        private IJobProcessManager _jobProcessManager;
        private IDatabase _database;
        private ILoggerFactory _loggerFactory;

        /// <summary>
        /// Replaced by each ExecuteScript call; client is only set after the handshake, so
        /// CancelJobAsync does nothing before then.
        /// </summary>
        private GrpcExecutionCallback callback;
        private IJobServer client;
        private Grpc.Core.Server _server;
        private ChildProcess _jobProcess;
        private GrpcChannel _channel;
        private Channel _coreChannel;

        public GrpcExecutionService(ILogger<GrpcExecutionService> logger,
                                       IConfigurationService configurationService,
                                       IJobProcessManager jobProcessManager,
                                       IDatabase database,
                                       ILoggerFactory loggerFactory)
        {
            _logger = logger;
            _configurationService = configurationService;
            _jobProcessManager = jobProcessManager;
            _database = database;
            _loggerFactory = loggerFactory;
        }

        public ExecutionServiceType ExecutionServiceType => ExecutionServiceType.Grpc;


        public async Task<ExecuteScriptResponse> ExecuteScript(Job job, ExecutionEnvironment environment, ExecuteScriptRequest request, ExecutionCallback executionCallback)
        {
            // Both settings are stored as strings and read with Boolean.Parse, so a value other
            // than true or false in any letter case throws before anything starts.
            var jobDebugging = Boolean.Parse(_configurationService.GetSetting(ConfigurationSetting.EnableJobDebugging));
            var continueJobOnServerStop = Boolean.Parse(_configurationService.GetSetting(ConfigurationSetting.ContinueJobOnServerStop));

            // The credential is the variable named by job.Credential; when none matches it stays
            // null, both checks below are skipped, and null is passed to the process manager.
            var credential = _database.Variables.Where(m => m.Name == job.Credential).FirstOrDefault();
            if (credential?.DisableRunAsSupport ?? false)
            {
                throw new Exception($"The credential '{credential.Name}' can not be used for Run As support.");
            }

            // The check compares case-insensitively with each of the job's comma-separated roles,
            // so a credential role "Admin" does not pass for a job role "Administrator".
            if (credential?.Role != null && job.Roles != null)
            {
                // The role of the credential has to be present in the Roles assigned to the identity.
                if (!credential.Role.Where(m => m != null).Any(role => job.Roles.Split(',', StringSplitOptions.TrimEntries).Contains(role, StringComparer.OrdinalIgnoreCase)))
                {
                    throw new Exception($"The credential '{credential.Name}' can not be used for the roles '{job.Roles}'.");
                }
            }

            this.callback = new GrpcExecutionCallback(executionCallback);

            // Port 0 lets the operating system pick a free port, and BoundPort reads the chosen
            // one after Start; the server listens only on localhost and accepts messages up to
            // int.MaxValue bytes.
            _server = new Grpc.Core.Server(channelOptions: new ChannelOption[] {
                new ChannelOption("grpc.max_receive_message_length", int.MaxValue),
                new ChannelOption("grpc.max_send_message_length", int.MaxValue),
            })
            {
                Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) },
            };

            _server.Services.AddCodeFirst<IJobAgent>(callback);
            _server.Start();
            var port = _server.Ports.First().BoundPort;

            _logger.LogDebug($"Job {job.Id} bound to port {port}.");

            // The port is saved before the process starts, and the same job object is passed to
            // Start below.
            job.Port = port;
            await _database.Jobs.UpdateAsync(job);

            _jobProcess = _jobProcessManager.Start(job, environment, credential, jobDebugging, continueJobOnServerStop, (str) =>
            {
                callback.Write(new JobWriteHost()
                {
                    Message = str.Message,
                    Type = JobOutputType.Information,
                    NewLine = true
                });
            });

            job.ProcessId = _jobProcess.ProcessId;
            _database.Jobs.Update(job);

            // Wait for JobReady to be true.
            var handshakeTimeout = int.Parse(_configurationService.GetSetting(ConfigurationSetting.JobHandshakeTimeout));

            // A configured timeout of exactly 30 is replaced by the JobHandshakeTimeout from the
            // database settings; any other value is used as it is.
            if (handshakeTimeout == 30)
            {
                var settings = _database.Settings.First();
                handshakeTimeout = settings.JobHandshakeTimeout;
            }

            // The timeout is in seconds, so 30 becomes a 30000 ms wait; on timeout a live process
            // gets 5 more seconds to exit before it is killed, then it is disposed and the job
            // fails with the text below.
            if (!callback.JobReady.WaitOne(handshakeTimeout * 1000))
            {
                if (_jobProcess.HasExited)
                {
                    _logger.LogWarning("Job process exited before handshake was received. Exit code: " + _jobProcess.ExitCode);
                }
                else
                {
                    _logger.LogWarning("Job process did not respond to handshake in time. Killing process in 5 seconds.");
                    if (!_jobProcess.WaitForExit(5 * 1000))
                    {
                        _jobProcess.Kill();
                    }
                }

                _jobProcess.Dispose();

                var errorBuilder = new StringBuilder();
                errorBuilder.AppendLine($"PowerShell did not respond in a timely fashion. PowerShell Universal is currently waiting {handshakeTimeout} seconds for PowerShell to start running the script.");
                errorBuilder.AppendLine("You can increase the timeout by setting the 'Job Handshake Timeout' setting in the Settings \\ General \\ Automation page.");
                errorBuilder.AppendLine("If you are still experiencing issues, you may need to consider increasing the resources available on your system or take advantage of the Random Delay parameter for schedules to stagger jobs.");

                throw new Exception(errorBuilder.ToString());
            }

            // The port comes from the callback, filled in during the handshake; -1 removes the
            // client-side message size limits.
            var channel = new Channel($"localhost:{callback.Port}", ChannelCredentials.Insecure, new ChannelOption[] {
                new ChannelOption("grpc.max_receive_message_length", -1),
                new ChannelOption("grpc.max_send_message_length", -1)
            });
            _coreChannel = channel;

            _channel = GrpcChannel.ForAddress($"http://localhost:{callback.Port}", new GrpcChannelOptions
            {
                LoggerFactory = _loggerFactory,
            });
            // The IJobServer client is built on the Grpc.Core channel and is also given to the
            // process wrapper as its ProcessManager.
            client = channel.CreateGrpcService<IJobServer>();
            _jobProcess.ProcessManager = client;

            // An exit detected here is only logged as a warning, since the exception is caught at
            // once and execution carries on.
            try
            {
                if (_jobProcess.HasExited)
                {
                    throw new Exception($"Process exited! {_jobProcess.ExitCode}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while waiting for process to exit.");
            }

            // Completion is found by polling GetResult every 100 ms until Running is false; the
            // last status is returned after the remote server is told to shut down.
            client.ExecuteScript(request);
            var status = await client.GetResult();
            // Starting at MinValue makes the first poll record process info at once; after that it
            // runs at most once every 5 seconds.
            var lastUpdate = DateTime.MinValue;
            // One private-memory sample is added per update, so the stored figure is an average
            // over the whole run.
            var memoryUsage = new List<long>();

            while (status.Running)
            {
                await Task.Delay(100);
                status = await client.GetResult();

                if (DateTime.Now - lastUpdate >= TimeSpan.FromSeconds(5))
                {
                    await UpdateProcessInfo(job, memoryUsage);
                    lastUpdate = DateTime.Now;
                }
            }

            await client.ShutdownServer();
            return status;
        }

        /// <summary>
        /// Stores the average of all memory samples on a fresh copy of the job read from the
        /// database, and enforces MaxJobMemory; samples of 100 MB and 200 MB store 150 MB.
        /// </summary>
        private async Task UpdateProcessInfo(Job job, List<long> memoryUsage)
        {
            try
            {
                var process = Process.GetProcessById(_jobProcess.ProcessId);
                memoryUsage.Add(process.PrivateMemorySize64);

                var localJob = await _database.Jobs.GetAsync(job.Id);
                localJob.MemoryBytes = memoryUsage.Sum() / memoryUsage.Count;

                var settings = _database.Settings.First(); 
                // MaxJobMemory is in megabytes, and zero or less turns it off; bytes are divided
                // by 1024 twice with integer division, so 600 MiB against a 512 limit fails the
                // job, while 512.9 MiB counts as 512 and passes.
                if (settings.MaxJobMemory > 0 && process.PrivateMemorySize64 / 1024 / 1024 > settings.MaxJobMemory)
                {
                    var jobError = $"Job exceeded the maximum memory allowed. The maximum memory allowed is {settings.MaxJobMemory} MBs. The job used {process.PrivateMemorySize64 / 1024 / 1024} MBs."; 
                    localJob.Status = JobStatus.Failed;
                    localJob.StatusDescription = jobError;

                    await callback.Write(new JobWriteHost()
                    {
                        Type = JobOutputType.Error,
                        Message = jobError
                    });

                    await callback.WriteError(new JobError()
                    {
                        Message = jobError
                    });

                    _logger.LogWarning($"Job {job.Id} exceeded the maximum memory allowed. Killing job.");
                    _jobProcess.Kill();
                }

                // The row is saved whether or not the limit was hit, carrying the new average and
                // any Failed status.
                await _database.Jobs.UpdateAsync(localJob);
            }
            catch (Exception ex)
            {
                // A process that has already exited makes GetProcessById throw; that and any other
                // error is logged at debug level and this update is skipped.
                _logger.LogDebug(ex, "Error updating process info.");
            }

        }

        /// <summary>
        /// Asks the job process to cancel over gRPC; errors are logged, not thrown.
        /// </summary>
        public async Task CancelJobAsync()
        {
            try
            {
                if (client != null)
                {
                    await client.CancelJob();
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cancelling job.");
            }
        }

        #region Dispose

        /// <summary>
        /// Kills and disposes the process, then kills the server and shuts the Core channel down,
        /// blocking on each task; each group sits in its own try block, so a failure in the first
        /// still lets the second run.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);

            try
            {
                _jobProcess.Kill();
                _jobProcess.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error killing job process.");
            }

            try
            {
                _server?.KillAsync().Wait();
                _coreChannel?.ShutdownAsync().Wait();
                _channel?.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error killing server.");
            }

            client = null;
            _jobProcess = null;
            _server = null;
        }

        private async ValueTask DisposeResourceAsync(IDisposable resource)
        {
            try
            {
                if (resource is IAsyncDisposable resourceAsyncDisposable)
                {
                    await resourceAsyncDisposable.DisposeAsync();
                }
                else
                {
                    resource.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error disposing resource.");
            }
        }

        /// <summary>
        /// Performs the same teardown as Dispose but awaits each step and checks for null, and
        /// disposes the GrpcChannel outside the server try block, through DisposeResourceAsync,
        /// which prefers DisposeAsync.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            GC.SuppressFinalize(this);

            try
            {
                if (_jobProcess != null)
                {
                    _jobProcess.Kill();
                    await DisposeResourceAsync(_jobProcess);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error killing job process.");
            }

            try
            {
                if (_server != null)
                {
                    await _server.KillAsync();
                }
                if (_coreChannel != null)
                {
                    await _coreChannel.ShutdownAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error killing server.");
            }

            if (_channel != null)
            {
                await DisposeResourceAsync(_channel);
            }

            client = null;
            _jobProcess = null;
            _server = null;
        }
        #endregion
    }
}
