/*
 * Runs API endpoints inside the server's own process through a PowerShellApiService, rather than
 * in a child process, and exposes the same proxy and child-process members as the gRPC variant.
 * StartAsync loads the environment configuration and applies it to the service while holding a
 * one-permit semaphore. Request, endpoint and runspace-pool calls then go straight to the service
 * and run synchronously, wrapped in ValueTasks. StopAsync only drops the stored configuration, and
 * GetRunspaces and Restart throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation;
using UniversalAutomation.Host;
using IApiProxy = PowerShellUniversal.IApiProxy;
using Endpoint = PowerShellUniversal.Endpoint;

namespace Universal.Server.Services
{
    public class ApiIntegrated : IApiProxy, IChildProcess
    {
        private readonly ILogger _logger;
        private readonly IEnvironmentService _environmentService;
        private readonly PowerShellApiService _apiService;
        /// <summary>
        /// One permit, so only one StartAsync applies a configuration at a time.
        /// </summary>
        private SemaphoreSlim semaphore;
        /// <summary>
        /// Written by StartAsync and cleared by StopAsync; the other members do not read it.
        /// </summary>
        private EnvironmentConfig _executionEnvironment;

        public ApiIntegrated(ILogger logger, IEnvironmentService environmentService, IClient universalClient)
        {
            _logger = logger;
            _environmentService = environmentService;
            _apiService = new PowerShellApiService(universalClient);
            semaphore = new SemaphoreSlim(1, 1);
        }

        public long EnvironmentId { get; set; }

        public async Task StartAsync(ExecutionEnvironment environment, Variable credential)
        {
            try
            {
                this.EnvironmentId = environment.Id;
                await semaphore.WaitAsync();
                _executionEnvironment = await _environmentService.GetEnvironmentConfigAsync(String.Empty, environment);
                // A non-empty string from the service is an error message; it is logged and the
                // start ends.
                var results = this._apiService.SetEnvironment(_executionEnvironment);
                if (!String.IsNullOrEmpty(results))
                {
                    _logger.LogError(results);
                    return;
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        public async ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environmentConfig)
        {
            await Task.CompletedTask;
            // The service result is passed back; a non-empty string is an error message.
            var results = this._apiService.SetEnvironment(environmentConfig);
            // A null result becomes an empty string, which callers read as success. The string is
            // converted implicitly to StringRequest.
            return results ?? "";
        }

        public async Task StopAsync()
        {
            // No runspaces or endpoints are torn down here; only the configuration reference is
            // cleared.
            _executionEnvironment = null;
            await Task.CompletedTask;
        }

        public async ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, System.Threading.CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Runs synchronously on the caller's thread, and the cancellation token is not passed
            // to the service.
            return this._apiService.ExecuteRequest(request);
        }

        public async ValueTask AddEndpointAsync(Endpoint callback)
        {
            await Task.CompletedTask;
            this._apiService.AddApi(callback);
        }

        public async ValueTask RemoveEndpointAsync(Endpoint endpoint)
        {
            await Task.CompletedTask;
            this._apiService.DeleteApi(endpoint);
        }

        public ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            throw new NotSupportedException();
        }

        public void Restart()
        {
            throw new NotSupportedException();
        }

        public async ValueTask ResetRunspacePool()
        {
            await Task.CompletedTask;
            this._apiService.ResetRunspacePool();
        }

        public ValueTask<BoolRequest> IsRunspacePoolExhaustedAsync(CancellationToken cancellationToken)
        {
            // Reads the service flag at call time and returns an already-completed ValueTask
            // without going through a Task.
            return new ValueTask<BoolRequest>(new BoolRequest { Value = this._apiService.IsRunspacePoolExhausted });
        }

        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            await Task.CompletedTask;
            // Lists every assembly loaded in the current AppDomain, which here is the server
            // process itself.
            return AppDomain.CurrentDomain.GetAssemblies()
                                    .Select(a => new ChildProcessAssembly()
                                    {
                                        Name = a.GetName().Name,
                                        Version = a.GetName().Version.ToString(),
                                        Path = a.Location
                                    })
                                    .ToList();
        }
    }
}
