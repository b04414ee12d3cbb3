/*
 * Serves as the server's entry point for script execution, job retries, in-memory cache access,
 * dashboard component refreshes and a string-routed remote command API. Most methods resolve their
 * collaborators per call from the service provider, usually inside a fresh scope, rather than
 * holding them as fields. Job creation follows one pattern in both InvokeScript and RetryJob: look
 * up the script, build a Job, insert it, insert its JobParameter rows, then enqueue
 * ExecutionService.Execute with the inserted record. RemoteCommand turns method, URL and parameter
 * combinations into database reads and writes, and reuses InvokeScript for script runs.
 */
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Nito.AsyncEx;
using PowerShellUniversal;
using UniversalAutomation;
using UniversalAutomation.Common;
using Log = PowerShellUniversal.Log;

namespace Universal.Server.Services
{
    /// <summary>
    /// Implements both client and configuration interfaces, but GetSetting forwards to whatever
    /// IConfigurationService the container resolves.
    /// </summary>
    public class UniversalClient : IUniversalClient, IConfigurationService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// Used only by RemoteCommand. Every other method resolves its own IDatabase from the
        /// provider or a scope.
        /// </summary>
        private readonly IDatabase _database;

        public UniversalClient(IServiceProvider serviceProvider, ILogger<UniversalClient> logger, IDatabase database)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _database = database;
        }

        /// <summary>
        /// Broadcasts a "syncElement" message carrying the component id to every client connected
        /// to the dashboard hub. The hub context is taken from a short-lived scope that is disposed
        /// when the method returns.
        /// </summary>
        public async Task SyncComponentAsync(string id)
        {
            using var scope = _serviceProvider.CreateScope();
            var hubContext = scope.ServiceProvider.GetRequiredService<IHubContext<UniversalDashboard.DashboardHub>>();
            await hubContext.Clients.All.SendAsync("syncElement", id);
        }

        /// <summary>
        /// Synchronous wrapper for non-async callers. AsyncContext.Run runs the async send on a
        /// single-threaded context and blocks until it completes.
        /// </summary>
        public void SyncComponent(string id)
        {
            AsyncContext.Run(() => SyncComponentAsync(id));
        }

        /// <summary>
        /// Stores a value in the shared memory cache with at most one expiration rule.
        /// </summary>
        public void SetCacheItem(CacheItem request)
        {
            var options = new MemoryCacheEntryOptions();
            
            // Only one expiration kind is applied, in priority order: sliding, then absolute, then
            // relative-to-now. If SlidingExpiration is "00:05:00", the entry expires after 5 idle
            // minutes and any absolute values are ignored. With all three empty, the entry is
            // stored with no expiration set.
            if (!String.IsNullOrEmpty(request.SlidingExpiration)) 
            {
                // TimeSpan.Parse and DateTimeOffset.Parse throw FormatException on malformed text,
                // so a bad expiration string aborts the call before anything is cached.
                options.SlidingExpiration = TimeSpan.Parse(request.SlidingExpiration);
            }
            else if (!String.IsNullOrEmpty(request.AbsoluteExpiration))
            {
                options.AbsoluteExpiration = DateTimeOffset.Parse(request.AbsoluteExpiration);
            }
            else if (!String.IsNullOrEmpty(request.AbsoluteExpirationRelativeToNow))
            {
                options.AbsoluteExpirationRelativeToNow = TimeSpan.Parse(request.AbsoluteExpirationRelativeToNow);
            }
            
            using var scope = _serviceProvider.CreateScope();
            var memCache = scope.ServiceProvider.GetService<IMemoryCache>();
            memCache.Set(request.Key, request.Value, options);
        }

        /// <summary>
        /// Always returns an item keyed by the requested id. Value stays unset when the key is
        /// missing.
        /// </summary>
        public CacheItem GetCacheItem(string id)
        {
            var item = new CacheItem { Key = id};
            using var scope = _serviceProvider.CreateScope();
            var memCache = scope.ServiceProvider.GetService<IMemoryCache>();
            // The generic TryGetValue only succeeds when the stored object is a string. An entry
            // cached with a non-string value is reported as absent, exactly like a missing key.
            if (memCache.TryGetValue(id, out string result))
            {
                item.Value = result;
            }

            return item;
        }

        /// <summary>
        /// Looks up a script by database id and checks Execute permission for the given roles. A
        /// missing script yields NotFound before any permission check. A script the roles cannot
        /// execute yields Unauthorized, and only an accessible script is returned as Ok with Data
        /// set.
        /// </summary>
        public RequestResult<Script> GetScript(long id, string[] roles)
        {
            var database = _serviceProvider.GetRequiredService<IDatabase>();
            var script = database.Scripts.Get(id);
            var accessControlService = _serviceProvider.GetRequiredService<IAccessControlService>();

            if (script == null)
            {
                return new RequestResult<Script>
                {
                    Type = RequestResultType.NotFound
                };
            }
            else if (!accessControlService.IsAccessible(roles, script.FullPath, AccessControlType.Execute))
            {
                return new RequestResult<Script>
                {
                    Type = RequestResultType.Unauthorized
                };
            }

            return new RequestResult<Script>
            {
                Type = RequestResultType.Ok,
                Data = script
            };
        }

        /// <summary>
        /// Same NotFound, then Unauthorized, then Ok sequence as the id overload, but the script is
        /// found by name through Scripts.GetScript.
        /// </summary>
        public RequestResult<Script> GetScript(string name, string[] roles)
        {
            var database = _serviceProvider.GetRequiredService<IDatabase>();
            var script = database.Scripts.GetScript(name);
            var accessControlService = _serviceProvider.GetRequiredService<IAccessControlService>();

            if (script == null)
            {
                return new RequestResult<Script>
                {
                    Type = RequestResultType.NotFound
                };
            }
            else if (!accessControlService.IsAccessible(roles, script.FullPath, AccessControlType.Execute))
            {
                return new RequestResult<Script>
                {
                    Type = RequestResultType.Unauthorized
                };
            }

            return new RequestResult<Script>
            {
                Type = RequestResultType.Ok,
                Data = script
            };
        }

        /// <summary>
        /// Creates a new job that reruns an existing one and queues it for execution. The script is
        /// looked up again by the job's path, so the retry records the script's current CommitId
        /// rather than the original job's.
        /// </summary>
        public RequestResult<long> RetryJob(Job job)
        {
            using var scope = _serviceProvider.CreateScope();
            var accessControlService = scope.ServiceProvider.GetRequiredService<IAccessControlService>();
            var identityService = scope.ServiceProvider.GetRequiredService<IIdentityService>();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var jobService = scope.ServiceProvider.GetRequiredService<IJobService>();
            var script = database.Scripts.GetScript(job.ScriptFullPath);
            // A script that has since been removed makes the retry NotFound, and no job is
            // created.
            if (script == null)
            {
                return new RequestResult<long>
                {
                    Type = RequestResultType.NotFound
                };
            }

            // Retries link to the parent of the job being retried when it has one, otherwise to
            // that job itself. Trace: retrying A (no parent) gives B with parent A and RetryCount
            // 1. Retrying B gives C with parent A, reloaded from the database, and RetryCount 2.
            var parentJob = job;
            if (job.ParentJob != null)
            {
                parentJob = database.Jobs.Get(job.ParentJob.Id);    
            }

            // Identity, tokens, credential, computer, environment and error action are copied from
            // the old job unchanged. No permission check is made here.
            var newJob = new Job
            {
                Identity = job.Identity,
                AppToken = job.AppToken,
                ScriptFullPath = script.FullPath,
                CreatedTime = DateTime.UtcNow,
                Debug = job.Debug,
                ScriptCommitId = script.CommitId,
                Computer = job.Computer,
                AccessToken = job.AccessToken,
                IdToken = job.IdToken,
                Credential = job.Credential,
                Environment = job.Environment,
                ErrorAction = job.ErrorAction,
                ParentJob = parentJob,
                RetryCount = job.RetryCount + 1
            };

            // The job is inserted before its parameters so each parameter row can reference it.
            var result = database.Jobs.Insert(newJob);

            // Copy parameters
            foreach (var jobParameter in database.JobParameters.Where(m => m.Job.Id == job.Id).ToArray())
            {
                // Parameter values are copied as already serialized. They are not re-run through
                // the parameter parser.
                var newParameter = new JobParameter
                {
                    Job = newJob,
                    Name = jobParameter.Name,
                    Value = jobParameter.Value,
                    DisplayName = jobParameter.DisplayName,
                    DisplayType = jobParameter.DisplayType,
                    Type = jobParameter.Type,
                    Variable = jobParameter.Variable,
                };

                database.JobParameters.Insert(newParameter);
            }

            // The record returned by Insert is what gets enqueued. The method returns right after
            // enqueuing, without waiting for the run.
            jobService.Enqueue<ExecutionService>(x => x.Execute(result, null));

            return new RequestResult<long>
            {
                Type = RequestResultType.Ok,
                Data = result.Id
            };
        }

        /// <summary>
        /// Validates and creates a job for a script run, stores its parameters and either queues it
        /// or records it as aborted. It returns the new job id as Data, or a NotFound, Unauthorized
        /// or GitSync result type with no id.
        /// </summary>
        public RequestResult<long> InvokeScript(JobContext jobContext)
        {
            // A null context is replaced with defaults. It then has no path, so the script is
            // looked up by its default ScriptId.
            if (jobContext == null)
            {
                jobContext = new JobContext();
            }

            using var scope = _serviceProvider.CreateScope();
            var accessControlService = scope.ServiceProvider.GetRequiredService<IAccessControlService>();
            var identityService = scope.ServiceProvider.GetRequiredService<IIdentityService>();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var jobService = scope.ServiceProvider.GetRequiredService<IJobService>();

            Script script;
            // A full path, when given, takes precedence over ScriptId.
            if (jobContext.ScriptFullPath != null)
            {
                script = database.Scripts.GetScript(jobContext.ScriptFullPath);
            }
            else
            {
                script = database.Scripts.Get(jobContext.ScriptId);
            }

            if (script == null)
            {
                return new RequestResult<long>
                {
                    Type = RequestResultType.NotFound
                };
            }

            // Check if we have permissions to execute this script.
            Identity identity = null;
            AppToken appToken = null;

            // Scripts marked Anonymous skip the role check entirely. All others need InvokeScript
            // access for the context's roles.
            if (!script.Anonymous && !accessControlService.IsAccessible(jobContext.Roles, script.FullPath, AccessControlType.InvokeScript))
            {
                return new RequestResult<long>
                {
                    Type = RequestResultType.Unauthorized
                };
            }

            // Without a user name the job keeps a null Identity and AppToken. With one, the
            // identity is fetched or created as a user identity.
            if (!String.IsNullOrEmpty(jobContext.UserName))
            {
                identity = identityService.GetOrCreateIdentity(jobContext.UserName, IdentitySource.User);
                appToken = identityService.GetAppToken();
            }

            // A context with no target computer runs on this machine. Note that this writes back
            // into the caller's context object.
            if (jobContext.Computer == null)
            {
                jobContext.Computer = Environment.MachineName;
            }

            var computer = database.Computers.Where(x => x.Name == jobContext.Computer).FirstOrDefault();

            // An unknown computer name gets a new Computer row, inserted before the job that
            // references it.
            if (computer == null)
            {
                computer = new Computer
                {
                    Name = jobContext.Computer
                };


                database.Computers.Insert(computer);
            }

            var job = new Job
            {
                Identity = identity,
                AppToken = appToken,
                ScriptFullPath = script.FullPath,
                CreatedTime = DateTime.UtcNow,
                Debug = jobContext.Debug,
                ScriptCommitId = script.CommitId,
                Computer = computer,
                Credential = script.Credential,
                AccessToken = jobContext.AccessToken,
                IdToken = jobContext.IdToken
            };

            // A non-empty credential in the context overrides the script's own credential.
            if (!string.IsNullOrEmpty(jobContext.Credential))
            {
                job.Credential = jobContext.Credential;
            }

            // A script with no content returns GitSync, and no job is inserted. A computer row
            // added just above is not removed.
            if (String.IsNullOrEmpty(script.Content))
            {
                return new RequestResult<long>
                {
                    Type = RequestResultType.GitSync
                };
            }

            // The script's environment wins. Otherwise the context's environment is used unless it
            // is "default", compared case-insensitively, in which case Environment is left unset.
            if (script.Environment != null)
            {
                job.Environment = script.Environment;
            }
            else if (jobContext.Environment != null && !jobContext.Environment.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                job.Environment = jobContext.Environment;
            }

            // The context's error action applies only when it is non-null. Otherwise the script's
            // is used.
            job.ErrorAction = jobContext.ErrorAction ?? script.ErrorAction;

            // -1 marks "no parent". Any other value links the job to that parent and records the
            // caller's line number.
            if (jobContext.ParentJobId != -1)
            {
                _logger.LogDebug($"ParentJobId: {jobContext.ParentJobId}");
                job.ParentJob = database.Jobs.Get(jobContext.ParentJobId);
                job.ParentLineNumber = jobContext.LineNumber;
            }

            var result = database.Jobs.Insert(job);

            foreach (var jobParameter in jobContext.JobParameters)
            {
                jobParameter.Job = job;

                // Variable-type parameters are flagged and keep their value as supplied. All other
                // kinds are serialized through ScriptParameterParser before storage.
                if (jobParameter.DisplayType == ParameterType.Variable)
                {
                    jobParameter.IsVariable = true;
                }
                else
                {
                    var parser = new ScriptParameterParser();
                    jobParameter.Value = parser.SerializeParameter(jobParameter);    
                }

                database.JobParameters.Insert(jobParameter);
            }

            // Extra key/value parameters are stored as CLIXML through PSSerializer, typed as
            // System.Object.
            foreach (var parameter in jobContext.AdditionalParameters)
            {
                var jobParameter = new JobParameter
                {
                    Job = job,
                    Name = parameter.Key,
                    Type = "System.Object",
                    Value = PSSerializer.Serialize(parameter.Value)
                };

                database.JobParameters.Insert(jobParameter);
            }

            // Scripts that disallow manual runs still get a job row and parameters. The job is
            // marked Aborted with a reason and returned as Ok with its id, but it is never
            // enqueued.
            if (script.DisableManualInvocation)
            {
                result.Status = JobStatus.Aborted;
                result.StatusDescription = "Script does not allow manual execution.";
                database.Jobs.Update(job);
                
                return new RequestResult<long>
                {
                    Type = RequestResultType.Ok,
                    Data = result.Id
                };
            }

            jobService.Enqueue<ExecutionService>(x => x.Execute(result, null));

            return new RequestResult<long>
            {
                Type = RequestResultType.Ok,
                Data = result.Id
            };
        }

        /// <summary>
        /// Routes a request by exact, case-sensitive comparison of method and URL plus which
        /// parameters are present. The first matching branch handles it, and unmatched requests
        /// return NotFound. Each "Id" parameter goes through long.Parse, so a non-numeric id throws
        /// instead of returning a result.
        /// </summary>
        public async Task<RemoteCommandResponse> RemoteCommand(RemoteCommandRequest request)
        {
            if (request.Method.Equals("GET") && request.Url.Equals("Job") && request.Parameters.ContainsKey("Id"))
            {
                var job = _database.Jobs.Get(long.Parse(request.Parameters["Id"]));

                return new RemoteCommandResponse(job);
            }
            else if (request.Method.Equals("GET") && request.Url.Equals("job/pipelineOutput") && request.Parameters.ContainsKey("Id"))
            {
                var jobId = long.Parse(request.Parameters["Id"]);
                var job = _database.Jobs.Get(jobId);
                var file = _database.JobPipelineFiles.Get(jobId);

                // A stored pipeline file is returned as-is, with its CLIXML also converted to
                // JSON.
                if (file != null)
                {
                    return new RemoteCommandResponse(new[] { new JobPipelineOutput
                    {
                        Data = file.Data,
                        Id = file.Id,
                        JsonData = CliXmlUtils.ToJsonFromList(file.Data),
                        Job = job
                    }});
                }

                // Without a file, every output row for the job is collected, merged into one
                // CLIXML document and converted to JSON. The response Id is then the job id.
                var outputs = new List<string>();

                foreach (var item in _database.JobPipelineOutput.Where(m => m.Job.Id == jobId).ToList())
                {
                    outputs.Add(item.Data);
                }

                var merged = CliXmlUtils.Merge(outputs);
                var json = CliXmlUtils.ToJsonFromList(merged);

                return new RemoteCommandResponse(new[] { new JobPipelineOutput
                {
                    Data = merged,
                    Id = jobId,
                    Job = job,
                    JsonData = json
                }});
            }
            else if (request.Method.Equals("GET") && request.Url.Equals("job/log") && request.Parameters.ContainsKey("Id"))
            {
                var item = _database.JobLogs.Get(long.Parse(request.Parameters["Id"]));

                return new RemoteCommandResponse(item);
            }

            else if (request.Method.Equals("GET") && request.Url.Equals("job/feedback") && request.Parameters.ContainsKey("Id"))
            {
                var jobId = long.Parse(request.Parameters["Id"]);
                // Feedback and parameter queries are passed to the response unmaterialized.
                // Schedule and script lists use ToList first.
                var feedback = _database.JobFeedback.Where(m => m.Job.Id == jobId);

                return new RemoteCommandResponse(feedback);
            }

            else if (request.Method.Equals("GET") && request.Url.Equals("job/parameter") && request.Parameters.ContainsKey("Id"))
            {
                var jobId = long.Parse(request.Parameters["Id"]);
                var parameters = _database.JobParameters.Where(m => m.Job.Id == jobId);

                return new RemoteCommandResponse(parameters);
            }

            else if (request.Method.Equals("PUT") && request.Url.Equals("job/feedback"))
            {
                var feedback = JsonConvert.DeserializeObject<JobFeedback>(request.Body);
                // Throws if no feedback with that id exists, because First is used. The loaded Job
                // is not used afterwards.
                var job = _database.JobFeedback.Include(m => m.Job).Where(m => m.Id == feedback.Id).First().Job;

                _database.JobFeedback.Update(feedback);

                return new RemoteCommandResponse(feedback);
            }
            else if (request.Method.Equals("GET") && request.Url.Equals("Schedule") && request.Parameters.Count == 0)
            {
                var schedules = _database.Schedules.ToList();

                return new RemoteCommandResponse(schedules);
            }
            else if (request.Method.Equals("GET") && new System.Text.RegularExpressions.Regex(@"^script/(?<Id>\d+)/schedule$").IsMatch(request.Url))
            {
                var scriptId = long.Parse(new System.Text.RegularExpressions.Regex(@"^script/(?<Id>\d+)/schedule$").Match(request.Url).Groups["Id"].Value);
                var script = _database.Scripts.Get(scriptId);
                if (script == null)
                {
                    return new RemoteCommandResponse
                    {
                        Type = RequestResultType.NotFound
                    };
                }
                var schedules = _database.Schedules.Where(m => m.Script == script.FullPath).ToList();

                return new RemoteCommandResponse(schedules);
            }
            else if (request.Method.Equals("DELETE") && request.Url.Equals("Schedule"))
            {
                // Unlike most other Id branches, this one does not check whether Parameters
                // contains "Id", so a missing Id throws KeyNotFoundException.
                var id = long.Parse(request.Parameters["Id"]);
                var schedule = _database.Schedules.Get(id);

                using var scope = _serviceProvider.CreateScope();
                var identityService = scope.ServiceProvider.GetRequiredService<IIdentityService>();
                var jobService = scope.ServiceProvider.GetRequiredService<IJobService>();
                var configurationService = scope.ServiceProvider.GetRequiredService<IUniversalConfigurationService>();
                // The current identity is stamped on the schedule before removal, and that
                // identity is then passed to the configuration sync.
                schedule.Identity = await identityService.GetIdentityAsync();

                _database.Schedules.Delete(schedule);
                // Recurring jobs are keyed by the schedule id's string form.
                jobService.RemoveRecurringJob(id.ToString());
                await configurationService.RemoveAndSyncAsync(schedule, schedule.Identity);

                return new RemoteCommandResponse
                {
                    Type = RequestResultType.Ok
                };
            }
            else if (request.Method.Equals("POST") && request.Url.Equals("Schedule"))
            {
                var schedule = JsonConvert.DeserializeObject<Schedule>(request.Body);

                using var scope = _serviceProvider.CreateScope();
                var gitSyncService = scope.ServiceProvider.GetRequiredService<IGitSyncService>();
                var identityService = scope.ServiceProvider.GetRequiredService<IIdentityService>();
                var configurationService = scope.ServiceProvider.GetRequiredService<IUniversalConfigurationService>();

                // Strict git sync mode blocks schedule creation, reported as GitSync.
                if (gitSyncService.IsEnabled && gitSyncService.Behavior == GitSyncBehavior.Strict)
                {
                    return new RemoteCommandResponse
                    {
                        Type = RequestResultType.GitSync
                    };
                }

                schedule.Identity = await identityService.GetIdentityAsync();
                schedule.AppToken = identityService.GetAppToken();

                // Existing schedules are loaded into memory and compared with the new one using
                // Equals. An equal schedule is refused with the GitSync result type.
                if (_database.Schedules.Where(m => m.Equals(m)).ToArray().Any(m => m.Equals(schedule)))
                {
                    return new RemoteCommandResponse
                    {
                        Type = RequestResultType.GitSync
                    };
                }

                // The schedule is not inserted directly here. It is handed to the configuration
                // service together with the caller identity.
                await configurationService.WriteAndSyncAsync(schedule, schedule.Identity);

                return new RemoteCommandResponse(schedule);
            }
            else if (request.Method.Equals("POST") && new System.Text.RegularExpressions.Regex(@"^script/(?<Id>\d+)$").IsMatch(request.Url))
            {
                var context = JsonConvert.DeserializeObject<JobContext>(request.Body);
                // Runs under the "System" user with the Administrator role, whatever the original
                // caller was. The job id is returned serialized as JSON in Body.
                context.UserName = "System";
                context.Roles = new string[] { "Administrator" };

                var invokeResult = InvokeScript(context);

                return new RemoteCommandResponse
                {
                    Type = invokeResult.Type,
                    Body = JsonConvert.SerializeObject(invokeResult.Data)
                };
            }
            else if (request.Method.Equals("GET") && request.Url.Equals("Script") && request.Parameters.Count == 0)
            {
                var scripts = _database.Scripts.ToList();

                return new RemoteCommandResponse(scripts);
            }
            else if (request.Method.Equals("GET") && request.Url.Equals("Script") && request.Parameters.ContainsKey("Name"))
            {
                var scripts = _database.Scripts.GetScript(request.Parameters["Name"]);
                return new RemoteCommandResponse(scripts);
            }
            else if (request.Method.Equals("GET") && request.Url.Equals("Script") && request.Parameters.ContainsKey("Id"))
            {
                var id = long.Parse(request.Parameters["Id"]);
                var script = _database.Scripts.Get(id);

                return new RemoteCommandResponse(script);
            }
            else if (request.Method.Equals("GET") && request.Url.Equals("script/parameter") && request.Parameters.ContainsKey("Id"))
            {
                var id = long.Parse(request.Parameters["Id"]);
                var script = _database.Scripts.Get(id);

                // No null check is made here, so an unknown script id throws when ScriptParameters
                // is read.
                return new RemoteCommandResponse(script.ScriptParameters);
            }
            else if (request.Method.Equals("GET") && request.Url.Equals("Schedule") && request.Parameters.ContainsKey("Id"))
            {
                var id = long.Parse(request.Parameters["Id"]);
                var schedule = _database.Schedules.Get(id);

                return new RemoteCommandResponse(schedule);
            }

            return new RemoteCommandResponse
            {
                Type = RequestResultType.NotFound
            };
        }

        /// <summary>
        /// Replaces the module list for one environment. Rows whose Environment matches
        /// case-insensitively are deleted, and each supplied module is inserted as read-only under
        /// that environment. Rows with a null environment are never touched.
        /// </summary>
        public void SetModules(string environment, Module[] modules)
        {
            var database = _serviceProvider.GetRequiredService<IDatabase>();

            // The matching rows are materialized first, so the deletes work on a fixed list.
            foreach (var module in database.Modules.Where(m => m.Environment != null && m.Environment.Equals(environment, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                database.Modules.Delete(module);
            }

            foreach (var module in modules)
            {
                database.Modules.Insert(new Module
                {
                    Name = module.Name,
                    Environment = environment,
                    Path = module.Path,
                    Version = module.Version,
                    ReadOnly = true
                });
            }
        }

        public void SetClientPort(long processId, int port, int clientType)
        {
        }

        /// <summary>
        /// Resolves IConfigurationService from the root provider and returns its value for the
        /// setting unchanged.
        /// </summary>
        public string GetSetting(ConfigurationSetting setting)
        {
            var configurationService = _serviceProvider.GetRequiredService<IConfigurationService>();

            return configurationService.GetSetting(setting);
        }
    }
}
