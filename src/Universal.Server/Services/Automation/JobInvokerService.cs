/*
 * Creates job records for scripts and queues them so that ExecutionService runs them later.
 * InvokeScript finds the script and works out the identity. It builds a Job from the JobContext,
 * saves the job and its parameters, and then sends it to one computer, to one random member of a
 * group, or to a batch of child jobs. In a batch, each child is a clone of the same prototype
 * object that is set up for the parent. RetryJob copies an existing job and its saved parameters
 * into a new job with a higher retry count and queues that job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using UniversalAutomation;

namespace Universal.Server.Services.Automation
{
    [Service(typeof(IJobInvokerService), ServiceLifetime.Transient, true)]
    public class JobInvokerService : IJobInvokerService
    {
        private IIdentityService _identityService;
        private IDatabase _database;
        private IJobService _jobService;
        private ILogger<JobInvokerService> _logger;
        private IComputerService _computerService;
        private IIntegratedAuthCache _authCache;
        /// <summary>
        /// Turns ordinary job parameter values into their stored string form before they are saved.
        /// </summary>
        private ScriptParameterParser _parameterParser;

        public JobInvokerService(IIdentityService identityService,
            IDatabase database,
            IJobService jobService,
            ILogger<JobInvokerService> logger,
            IComputerService computerService,
            IIntegratedAuthCache authCache,
            ScriptParameterParser scriptParameterParser)
        {
            _identityService = identityService;
            _database = database;
            _jobService = jobService;
            _logger = logger;
            _computerService = computerService;
            _authCache = authCache;
            _parameterParser = scriptParameterParser;
        }

        [Authorize]
        public async ValueTask<InvokeScriptResponse> InvokeScript(JobContext jobContext)
        {
            // A null context is replaced by default values so that the property reads below do not
            // throw.
            if (jobContext == null)
                jobContext = new JobContext();

            // A full path, when given, wins over ScriptId.
            var script = jobContext.ScriptFullPath != null ? _database.Scripts.GetScript(jobContext.ScriptFullPath) : _database.Scripts.Get(jobContext.ScriptId);

            if (script == null)
            {
                return new InvokeScriptResponse() { ResultType = ResponseType.JobInvalidScript };
            }

            Identity? identity = null;
            AppToken? appToken = null;

            // The identity comes from the user name first, then from the parent job, and last from
            // the System identity. Only the user name and System cases also attach an app token.
            if (!string.IsNullOrEmpty(jobContext.UserName))
            {
                identity = _identityService.GetOrCreateIdentity(jobContext.UserName);
                appToken = _identityService.GetAppToken();
            }
            else if (jobContext.ParentJobId != -1)
            {
                // First() throws when no job has the given parent id.
                var parentJob = _database.Jobs.Include(m => m.Identity).Where(m => m.Id == jobContext.ParentJobId).First();
                identity = parentJob.Identity;
            }
            
            
            if (identity == null)
            {
                identity = _identityService.GetOrCreateIdentity("System");
                appToken = _identityService.GetAppToken();
            }

            var computerName = jobContext.Computer;
            // "any" in any case means no fixed computer, so computerName becomes null for the
            // lookup below.
            if (computerName.EqualsIgnoreCase("any"))
            {
                computerName = null;
            }

            var computer = _database.Computers.Where(x => x.Name == computerName).FirstOrDefault();

            // An empty roles list becomes null, because Aggregate throws on an empty sequence. For
            // example, ["Admin","Operator"] joins to "Admin,Operator", but only when
            // identity.RoleName is null.
            if (jobContext.Roles != null && !jobContext.Roles.Any())
            {
                jobContext.Roles = null;
            }

            // SecurityContextId is read with ?. because the created context may be null.
            var context = _authCache.CreateContext(jobContext.SecurityContext);
            
            
            // job below is this same object. Every change made to job later in the method
            // therefore also shows up in the clones that RunOnBatch makes from jobPrototype.
            var jobPrototype = new Job()
            {
                Identity = identity,
                AppToken = appToken,
                ScriptFullPath = script.FullPath,
                CreatedTime = DateTime.UtcNow,
                Debug = jobContext.Debug,
                ScriptCommitId= script.CommitId,
                Computer = computer,
                Credential = script.Credential,
                AccessToken = jobContext.AccessToken,
                RefreshToken = jobContext.RefreshToken,
                IdToken = jobContext.IdToken,
                ComputerName = computerName,
                Triggered = jobContext.Triggered,
                Trigger = jobContext.TriggerName,
                Roles = identity.RoleName ?? jobContext.Roles?.Aggregate((x,y) => $"{x},{y}"),
                Notes = jobContext.Notes,
                SecurityContextId = context?.Id,
                Tags = jobContext.Tags,
                Schedule = (await _database.GetTable<Schedule>().GetAsync(jobContext.ScheduleId))?.Name,
                ScheduleId = jobContext.ScheduleId,
            };

            // The schedule name above is null when no schedule matches ScheduleId.
            var job = jobPrototype;
            var settings = _database.Settings.FirstOrDefault();
            // RunId is set only when the first settings row enables it. It is returned to the
            // caller at the end.
            if (settings?.JobRunId ?? false)
            {
                job.RunId = Guid.NewGuid();
            }

            // Override the script's credential when one is specified
            if (!string.IsNullOrEmpty(jobContext.Credential)) 
            {
                job.Credential = jobContext.Credential;
            }

            // This check runs after the job object is built but before anything is inserted. A
            // script with neither content nor a module therefore leaves no job row.
            if (string.IsNullOrEmpty(script.Content) && script.Module.IsNullOrEmpty())
            {
                return new InvokeScriptResponse() { ResultType = ResponseType.JobNoScript };
            }

            // The script's own environment wins. A requested "default", in any case, leaves
            // Environment unset.
            if (script.Environment != null)
            {
                job.Environment = script.Environment;
            }
            else if (jobContext.Environment != null && !jobContext.Environment.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                job.Environment = jobContext.Environment;
            }
            
            // Stream preferences that are not given fall back as follows: debug and verbose are
            // silenced, warning and progress continue, and information and error take the script's
            // own settings.
            job.DebugPreference = jobContext.DebugPreference ?? ActionPreference.SilentlyContinue;
            job.VerbosePreference = jobContext.VerbosePreference ?? ActionPreference.SilentlyContinue;
            job.InformationPreference = jobContext.InformationPreference ?? script.InformationAction;
            job.WarningPreference = jobContext.WarningPreference ?? ActionPreference.Continue;
            job.ErrorPreference = jobContext.ErrorAction ?? script.ErrorAction;
            job.ProgressPreference = jobContext.ProgressPreference ?? ActionPreference.Continue;

            // -1 marks a job that has no parent.
            if (jobContext.ParentJobId != -1)
            {
                _logger.LogDebug($"ParentJobId: {jobContext.ParentJobId}");
                job.ParentJobId = jobContext.ParentJobId;
                job.ParentLineNumber = jobContext.LineNumber;
            }

            // The job returned by the insert is used for the status, routing and the response that
            // follow.
            var result = await _database.Jobs.InsertAsync(job);

            // Each parameter is linked to the saved job before its own insert. Its stored form
            // depends on DisplayType.
            foreach (var parameter in jobContext.JobParameters)
            {
                parameter.Job = job;
                if (parameter.DisplayType == ParameterType.Variable)
                {
                    parameter.IsVariable = true;
                }
                else if (parameter.DisplayType == ParameterType.File)
                {   
                    // The value of a file parameter must be a numeric file id, because long.Parse
                    // throws on any other text.
                    var file = await _database.Files.GetAsync(long.Parse(parameter.Value));
                    parameter.File = file;
                }
                else
                {
                    // Value is overwritten with the parser's serialized form.
                    parameter.Value = _parameterParser.SerializeParameter(parameter);
                }

                await _database.JobParameters.InsertAsync(parameter);
            }

            // Extra parameters are stored as System.Object, with the value written as PowerShell
            // CLIXML.
            foreach (var additionalParameter in jobContext.AdditionalParameters)
            {
                var parameter = new JobParameter()
                {
                    Job = job,
                    Name = additionalParameter.Key,
                    Type = typeof(Object).FullName,
                    Value = PSSerializer.Serialize(additionalParameter.Value)
                };

                await _database.JobParameters.InsertAsync(parameter);
            }

            // A script that forbids manual runs still gets a job row. An untriggered call stops
            // that job at once but reports Success with its id.
            if (script.DisableManualInvocation)
            {
                if (!jobContext.Triggered)
                {
                    result.Status = JobStatus.Stopped;
                    result.StatusDescription = "Script does not allow manual execution.";
                    await _database.Jobs.UpdateAsync(job);

                    return new InvokeScriptResponse() { ResultType = ResponseType.Success, JobId = result.Id };
                }
            }

            // The first settings row supplies a computer when none was chosen.
            if (result.ComputerName == null && settings?.DefaultRunOn != null)
            {
                result.ComputerName = settings.DefaultRunOn;
            }

            // Each lookup strips only its own suffix. "Web (All)" compares as "Web" here but stays
            // "Web (All)" below. A plain group name matches both lookups, and the All branch wins
            // because it is checked first.
            var allComputers = _database.Get<ComputerGroup>().FirstOrDefault(m => m.Name.EqualsIgnoreCase(result.ComputerName?.Replace(" (All)", string.Empty)));
            var anyComputers = _database.Get<ComputerGroup>().FirstOrDefault(m => m.Name.EqualsIgnoreCase(result.ComputerName?.Replace(" (Any)", string.Empty)));
            if (allComputers != null)
            {
                // All computers are loaded, then filtered in memory by group membership from the
                // computer service.
                var computers = _database.Computers.ToList().Where(m => _computerService.ComputerInGroup(m.Name, allComputers.Name));

                await RunOnBatch(computers);
            }
            else if (anyComputers != null)
            {
                var computers = _database.Computers.ToList().Where(m => _computerService.ComputerInGroup(m.Name, anyComputers.Name)).ToList();

                // An empty group stops the job instead of queueing it.
                if (computers.Count == 0)
                {
                    result.Status = JobStatus.Stopped;
                    result.StatusDescription = "No computers in group.";
                    await _database.Jobs.UpdateAsync(job);

                    return new InvokeScriptResponse()
                    {
                        ResultType = ResponseType.Success,
                        JobId = result.Id
                    };
                }

                Random rnd = new Random();
                // Next(n) returns 0 to n-1, so any member of the group can be picked. With 3
                // computers, idx is 0, 1 or 2.
                int idx = rnd.Next(computers.Count);
                Computer rndComputer = computers.ElementAt(idx);

                job.ComputerName = rndComputer.Name;
                result.ComputerName = rndComputer.Name;

                // persist the chosen computer before the job is queued
                await _database.Jobs.UpdateAsync(job);

                // Delay is in seconds, and 0 queues the job with no wait.
                _jobService.Enqueue<ExecutionService>(x => x.Execute(result.Id), TimeSpan.FromSeconds(jobContext.Delay));
            }
            else if (result.ComputerName.EqualsIgnoreCase("all"))
            {
                var computers = await _database.Computers.GetAsync();
                await RunOnBatch(computers);
            }
            else
            {
                // In any other case the job is queued for whatever ComputerName it holds, which
                // may be null.
                _jobService.Enqueue<ExecutionService>(x => x.Execute(result.Id), TimeSpan.FromSeconds(jobContext.Delay));
            }

            return new InvokeScriptResponse() { ResultType = ResponseType.Success, JobId = result.Id, RunId = result.RunId };

            // The saved job is marked as the batch parent before any children exist. Each computer
            // gets a clone with its parent id set and Batch false, and the parent itself is queued
            // last. A group of 3 computers queues 4 executions.
            async Task RunOnBatch(IEnumerable<Computer> computers)
            {
                result.Batch = true;
                await _database.Jobs.UpdateAsync(result);

                foreach(var computer in computers)
                {
                    var childJob = jobPrototype.Clone();
                    childJob.ComputerName = computer.Name;
                    childJob.ParentJobId = result.Id;
                    childJob.Batch = false;
                    await _database.Jobs.InsertAsync(childJob);
                    _jobService.Enqueue<ExecutionService>(x => x.Execute(childJob.Id), TimeSpan.FromSeconds(jobContext.Delay));
                }

                _jobService.Enqueue<ExecutionService>(x => x.Execute(result.Id), TimeSpan.FromSeconds(jobContext.Delay));
            }
        }

        [Authorize]
        public async ValueTask<InvokeScriptResponse> RetryJob(Job job)
        {
           
            var script = _database.Scripts.GetScript(job.ScriptFullPath);

            var parentJob = job;
            // When the retried job is itself a child, its parent is reloaded by id. All retries of
            // a child therefore hang under the same original parent.
            if (job.ParentJob != null)
            {
                parentJob = await _database.Jobs.GetAsync(job.ParentJob.Id);
            }

            var clonedJob = new Job()
            {
                Identity = job.Identity,
                AppToken = job.AppToken,
                ScriptFullPath = script.FullPath,
                CreatedTime = DateTime.UtcNow,
                Debug = job.Debug,
                ScriptCommitId = script.CommitId,
                Computer = job.Computer,
                ComputerName = job.ComputerName,
                AccessToken = job.AccessToken,
                RefreshToken = job.RefreshToken,
                IdToken = job.IdToken,
                Credential = job.Credential,
                Environment = job.Environment,
                DebugPreference = job.DebugPreference,
                VerbosePreference = job.VerbosePreference,
                InformationPreference  = job.InformationPreference,
                WarningPreference = job.WarningPreference,
                ErrorPreference = job.ErrorPreference,
                ProgressPreference = job.ProgressPreference,
                Roles = job.Roles,
                SecurityContextId = job.SecurityContextId,
                ParentJob = parentJob, // a child job keeps its original parent; otherwise the current job becomes the parent
                RetryCount = job.RetryCount + 1
            };

            var result = await _database.Jobs.InsertAsync(clonedJob);

            // Parameters are read back from the old job's stored rows. Their values are already
            // serialized, so they are copied as they are, without going through the parser again.
            var jobParameters = _database.JobParameters.Where(m => m.Job.Id == job.Id).ToArray();

            foreach (var jobParameter in jobParameters)
            {
                var parameter = new JobParameter()
                {
                    Job = clonedJob,
                    Name = jobParameter.Name,
                    Value = jobParameter.Value,
                    DisplayName = jobParameter.DisplayName,
                    DisplayType = jobParameter.DisplayType,
                    Type = jobParameter.Type,
                    Variable = jobParameter.Variable
                };

                await _database.JobParameters.InsertAsync(parameter);
            }

            // No delay argument is passed here, unlike in InvokeScript.
            _jobService.Enqueue<ExecutionService>(x => x.Execute(result.Id));

            return new InvokeScriptResponse() { ResultType = ResponseType.Success, JobId = result.Id };
        }
    }
}
