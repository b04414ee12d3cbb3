/*
 * Runs API endpoints inside the server process instead of a child process. It implements the same
 * IApiProxy and IChildProcess calls by passing them straight to a PowerShellApiService built from
 * the given client. StartAsync builds the environment configuration and applies it. The request
 * and endpoint methods then use that service synchronously. Listing runspaces and restarting are
 * not supported, and assemblies are read from the current AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ProtoBuf;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Client;
using UniversalAutomation;
using PowerShellUniversal;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging.Abstractions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Serilog;
using System.Threading.Channels;
using System.Runtime.ExceptionServices;
using UniversalAutomation.Host;

namespace Universal.Server.Services
{ 
    public class ApiIntegrated : IApiProxy, IChildProcess
    {
        private Microsoft.Extensions.Logging.ILogger _logger;
        private IEnvironmentService _environmentService;
        private readonly PowerShellApiService _apiService;
        public ApiIntegrated(Microsoft.Extensions.Logging.ILogger logger, IEnvironmentService environmentService, IClient universalClient)
        {
            _logger = logger;
            _environmentService = environmentService;
            _apiService = new PowerShellApiService(universalClient);
            // A one-slot semaphore, so only one StartAsync runs at a time.
            semaphore = new SemaphoreSlim(1, 1);
        }

        private SemaphoreSlim semaphore;

        public long EnvironmentId { get; set; }
        public async Task StartAsync(ExecutionEnvironment environment)
        {
            EnvironmentId = environment.Id;
            try
            {
                await semaphore.WaitAsync();

                // The empty string is passed as the first argument, the same as in the
                // child-process variant.
                _executionEnvironment = await _environmentService.GetEnvironmentConfigAsync(string.Empty, environment);

                var result = _apiService.setEnvironment(_executionEnvironment);
                // A non-empty string from setEnvironment is an error message. It is logged, but
                // StartAsync does not throw.
                if (!String.IsNullOrEmpty(result))
                {
                    _logger.LogError(result);
                }

               

            }
            finally
            {
                semaphore.Release();
            }

        }

        private EnvironmentConfig _executionEnvironment;
        public async ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environmentConfig)
        {
            await Task.CompletedTask;
            
            // The setup result is returned, so callers get the error message if setup
            // reported an error.
            var result = _apiService.setEnvironment(environmentConfig);
            
            // A null result becomes an empty string, so callers can test for success with
            // IsNullOrEmpty.
            return result ?? "";
        }

        public async Task StopAsync()
        {
            // Only the stored configuration is cleared. Endpoints already added to the
            // PowerShellApiService stay there.
            _executionEnvironment = null;
            await Task.CompletedTask;
        }
    
       
        public async ValueTask<ApiResponse> ExecuteAsync(ApiRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // The request runs synchronously on the caller's thread. The cancellation token is not
            // passed on.
            var response = _apiService.executeRequest(request);

            return response;
        }

        public async ValueTask AddEndpointAsync(Endpoint callback)
        {
            await Task.CompletedTask;
            _apiService.addApi(callback);
            
        }

        public async ValueTask RemoveEndpointAsync(Endpoint endpoint)
        {
            await Task.CompletedTask;

            _apiService.deleteApi(endpoint);
        }

        public ValueTask<List<ChildRunspace>> GetRunspaces()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// There is no child process here, so both Restart and GetRunspaces throw
        /// NotSupportedException.
        /// </summary>
        public void Restart()
        {
            throw new NotSupportedException();
        }

        public async ValueTask ResetRunspacePool()
        {
            await Task.CompletedTask;
            _apiService.ResetRunspacePool();
        }

        public async ValueTask<List<ChildProcessAssembly>> GetAssemblies()
        {
            await Task.CompletedTask;
            // Returns the name, version and file location of each assembly loaded in the current
            // AppDomain.
            return AppDomain.CurrentDomain.GetAssemblies().Select(a =>
            {
                return new ChildProcessAssembly {
                    Name = a.GetName().Name,
                    Version = a.GetName().Version.ToString(),
                    Path = a.Location
                };
            }).ToList();
        }
    }
}
