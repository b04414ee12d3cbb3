/*
 * Copies the rows of one data context into another, table by table, logging the elapsed time
 * before each step. Each row read from the source gets a cleared key so the target assigns a new
 * one. Rows are then re-linked to target rows: identities and computers by name, terminal
 * instances by their Terminal value, and app tokens through a map of old to new Ids. Identities
 * and app tokens are saved first because later steps look them up in the target. Jobs come last,
 * in batches, together with their dependent rows, and both contexts are disposed at the end.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;

namespace PSUCLI;

public class DataMigrator
{
    private readonly ILogger<DataMigrator> _logger;
    
    public DataMigrator(ILogger<DataMigrator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// If the copy completes, both contexts are disposed, so callers must not use either of them
    /// afterwards.
    /// </summary>
    public async Task Transfer(PSUDataContext source, PSUDataContext target)
    {
        var stopwatch = Stopwatch.StartNew();
        // Maps each source app token Id to the Id the target assigned on insert. For example,
        // source token 7 saved as target token 1 gives the entry 7 → 1.
        var appTokenMap = new Dictionary<long, long>();
        
        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving identities.");
        foreach (var identity in source.Identity.ToList())
        {
            // Clearing the key lets the target generate its own key on insert rather than reusing
            // the source Id.
            identity.Id = 0;
            target.Identity.Add(identity);
        }

        // Identities must be saved here because FindIdentityByName queries the target database.
        // Rows that have only been added to the context, and not saved, would not be found.
        await target.SaveChangesAsync();

        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving app tokens.");
        foreach (var appToken in source.AppToken.Include(m => m.Identity)
                     .Include(m => m.CreatedBy).ToArray())
        {
            if (appToken.Identity != null)
            {
                // Swaps the source identity for the target identity with the same name. The result
                // is null if the target has no identity with that name.
                appToken.Identity = FindIdentityByName(target.Identity, appToken.Identity.Name);
            }

            if (appToken.CreatedBy != null)
            {
                appToken.CreatedBy = FindIdentityByName(target.Identity, appToken.CreatedBy.Name);
            }

            var oldId = appToken.Id;
            appToken.Id = 0;
            target.AppToken.Add(appToken);
            // Saving after each token fills appToken.Id with its target key, which the next line
            // records in the map.
            await target.SaveChangesAsync();

            appTokenMap.Add(oldId, appToken.Id);
        }
        
        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving git statuses.");
        foreach (var gitStatus in source.GitStatus.ToList())
        {
            gitStatus.Id = 0;
            target.GitStatus.Add(gitStatus);
        }

        await target.SaveChangesAsync();
        
        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving git settings.");
        foreach (var gitSettings in source.GitSettings.ToList())
        {
            gitSettings.Id = 0;
            target.GitSettings.Add(gitSettings);
        }

        await target.SaveChangesAsync();
        
        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving licenses.");
        foreach (var license in source.Licenses.ToList())
        {
            license.Id = 0;
            target.Licenses.Add(license);
        }

        await target.SaveChangesAsync();
        
        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving secrets.");
        foreach (var secret in source.SecretVariables.ToList())
        {
            secret.Id = 0;
            target.SecretVariables.Add(secret);
        }

        await target.SaveChangesAsync();
        
        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving terminal instances.");
        foreach (var terminal in source.TerminalInstance.Include(m => m.Identity).ToArray())
        {
            // Only terminals with an identity are added. Terminals without one are not copied to
            // the target.
            if (terminal.Identity != null)
            {
                terminal.Identity = FindIdentityByName(target.Identity, terminal.Identity.Name);
                terminal.Id = 0;
                target.TerminalInstance.Add(terminal);
            }
        }

        await target.SaveChangesAsync();
        
        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving terminal history.");
        foreach (var terminalHistory in source.TerminalHistory
                     .Include(m => m.TerminalInstance)
                     .ToArray())
        {
            if (terminalHistory.TerminalInstance != null)
            {
                // Relinks to the first target terminal instance with the same Terminal value, as
                // saved in the previous step. The result is null when none matches.
                terminalHistory.TerminalInstance = target.TerminalInstance.FirstOrDefault(i =>
                    i.Terminal == terminalHistory.TerminalInstance.Terminal);
            }

            terminalHistory.Id = 0;
            target.TerminalHistory.Add(terminalHistory);
        }

        await target.SaveChangesAsync();

        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving notifications.");
        foreach (var notification in source.Notification.Include(m => m.Identity).ToArray())
        {
            if (notification.Identity != null)
            {
                notification.Identity = FindIdentityByName(target.Identity, notification.Identity.Name);
            }

            notification.Id = 0;
            target.Notification.Add(notification);
        }

        await target.SaveChangesAsync();

        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving health checks.");
        foreach (var healthCheck in source.HealthChecks.ToList())
        {
            healthCheck.Id = 0;
            target.HealthChecks.Add(healthCheck);
        }

        await target.SaveChangesAsync();

        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving computers.");
        foreach (var computer in source.Computer.ToList())
        {
            computer.Id = 0;
            // Tags are detached from the computer before it is added. Each tag is then added on
            // its own, with a cleared key and pointing back at the new computer.
            var tags = computer.Tags?.ToList();
            computer.Tags = null;
            target.Computer.Add(computer);

            foreach (var tag in tags ?? Enumerable.Empty<ComputerTag>())
            {
                tag.Id = 0;
                tag.Computer = computer;
                target.ComputerTag.Add(tag);
            }
        }

        await target.SaveChangesAsync();

        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving variable values.");
        foreach (var variableValue in source.VariableValues.ToList())
        {
            variableValue.Id = 0;
            target.VariableValues.Add(variableValue);
        }

        await target.SaveChangesAsync();

        // Jobs are read in pages of 10, ordered by Id. For example, 25 jobs give pages at offsets
        // 0, 10 and 20.
        var totalJobs = source.Job.Count();

        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving {totalJobs} jobs.");
        for (var i = 0; i < totalJobs; i += 10)
        {
            foreach (var item in source.Job
                         .IgnoreAutoIncludes()
                         .Include(m => m.Identity)
                         .Include(m => m.Computer)
                         .Include(m => m.Children)
                         .OrderBy(m => m.Id)
                         .Skip(i)
                         .Take(10)
                         .ToArray())
            {
                // Child jobs are add after
                if (item.ParentJob == null)
                {
                    if (item.Identity != null)
                    {
                        item.Identity = FindIdentityByName(target.Identity, item.Identity.Name);
                    }

                    if (item.Computer != null)
                    {
                        // Computers are matched by name against the rows saved in the computer
                        // step.
                        item.Computer = target.Computer.FirstOrDefault(x => x.Name == item.Computer.Name);
                    }

                    // The token is replaced only when its Id is one of the target Ids in appTokenMap.
                    if (item.AppToken != null && appTokenMap.ContainsValue(item.AppToken.Id))
                    {
                        var tokenValue = item.AppToken.Id;
                        item.AppToken = target.AppToken.FirstOrDefault(x => x.Id == tokenValue);
                    }

                    // Keeps the source Id so that children, feedback, outputs, pipeline outputs
                    // and parameters can still be queried from the source after the key is
                    // cleared.
                    var itemId = item.Id;
                    item.Id = 0;
                    _logger.LogInformation($"[{stopwatch.Elapsed}] Moving job {itemId}.");
                    target.Job.Add(item);

                    // Children are fetched from the source by their parent's source Id. Each is
                    // attached to the new parent object, so it is inserted in the same save as the
                    // parent.
                    var children = source.Job.Where(m => m.ParentJob != null && m.ParentJob.Id == itemId).ToArray();

                    foreach (var child in children)
                    {
                        if (child.Identity != null)
                        {
                            child.Identity = FindIdentityByName(target.Identity, child.Identity.Name);
                        }

                        if (child.Computer != null)
                        {
                            child.Computer = target.Computer.FirstOrDefault(x => x.Name == child.Computer.Name);
                        }

                        if (child.AppToken != null && appTokenMap.ContainsValue(child.AppToken.Id))
                        {
                            var value = child.AppToken.Id;
                            child.AppToken = target.AppToken.FirstOrDefault(x => x.Id == value);
                        }

                        child.Id = 0;
                        child.ParentJob = item;
                        target.Job.Add(child);
                    }

                    // Feedback, output, pipeline output and parameter rows each get a cleared key
                    // and are pointed at the new job object. EF Core then fills in the new job's
                    // key when the changes are saved.
                    foreach (var jobFeedback in source.JobFeedback.Where(m => m.Job.Id == itemId).ToArray())
                    {
                        jobFeedback.Id = 0;
                        jobFeedback.Job = item;
                        target.JobFeedback.Add(jobFeedback);
                    }
                    
                    var jobOutputs = source.JobOutput.Where(m => m.Job.Id == itemId).ToArray();

                    if (jobOutputs.Length > 0)
                    {
                        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving {jobOutputs.Length} job output for job {itemId}.");
                    }

                    foreach (var output in jobOutputs)
                    {
                        output.Id = 0;
                        output.Job = item;
                        target.JobOutput.Add(output);
                    }

                    foreach (var jobPipelineOutput in source.JobPipelineOutput.Where(m => m.Job.Id == itemId)
                                 .ToArray())
                    {
                        jobPipelineOutput.Id = 0;
                        jobPipelineOutput.Job = item;
                        target.JobPipelineOutput.Add(jobPipelineOutput);
                    }

                    // Parameters are read without change tracking in the source context, unlike
                    // the other job rows.
                    var jobParameters = source.JobParameter.AsNoTracking()
                        .Where(m => m.Job.Id == itemId).ToArray();

                    if (jobParameters.Length > 0)
                    {
                        _logger.LogInformation($"[{stopwatch.Elapsed}] Moving {jobParameters.Length} job parameters for job {itemId}.");
                    }
                    
                    foreach (var parameter in jobParameters)
                    {
                        parameter.Id = 0;
                        parameter.Job = item;
                        target.JobParameter.Add(parameter);
                    }

                    // One save per top-level job writes the job together with its children and
                    // every row attached to it above.
                    await target.SaveChangesAsync();
                }
            }
            
            _logger.LogInformation($"[{stopwatch.Elapsed}] Batch complete. Processed {i + 10} jobs.");
        }

        _logger.LogInformation($"[{stopwatch.Elapsed}] Performing cleanup.");

        await source.DisposeAsync();
        await target.DisposeAsync();

        _logger.LogInformation($"[{stopwatch.Elapsed}] Conversion complete.");
    }

    private static Identity? FindIdentityByName(IQueryable<Identity> identities, string name)
    {
        // Loads every target identity into memory on each call. Returns the first identity whose
        // name matches ignoring case, or null if none does.
        return identities.ToList().FirstOrDefault(x => x.Name.EqualsIgnoreCase(name));
    }
}
