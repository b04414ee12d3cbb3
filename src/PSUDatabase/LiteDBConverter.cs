/*
 * Converts a LiteDB database file to SQLite in place. It copies the original to a .bak backup,
 * builds a new SQLite file in the temp folder from the plugin's seed, copies each table's rows
 * across, then replaces the original with the new file. Rows move in dependency order, with
 * SaveChanges after each group, so later groups can look up what they reference (identities and
 * computers by name, app tokens by Id) in the new database instead of keeping the old store's
 * objects. Jobs go last, in slices, each top-level job bringing its children, feedback, output,
 * pipeline output and parameters. The temp file is removed whether or not conversion succeeds.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.SQLite;
using UniversalAutomation;

namespace PSUDatabase;

public class LiteDBConverter
{
    /// <summary>
    /// Takes the path of an existing LiteDB file and leaves a SQLite database at that same path,
    /// with the old file kept beside it as a .bak copy.
    /// </summary>
    public static void Convert(string path)
    {

        // Every progress line is prefixed with the time since start, as in [00:00:01.2345678].
        var sw = new Stopwatch();
        sw.Start();
        Console.WriteLine($"[{sw.Elapsed}] Converting LiteDB database to SQLite at {path}.");

        // For example, /data/database.db gives /data/database.bak.
        var backup = Path.ChangeExtension(path, "bak");
        Console.WriteLine($"[{sw.Elapsed}] Creating backup at {backup}.");
        // File.Copy without overwrite throws if the .bak file already exists, so a repeated run
        // stops here before the original or temp file is touched.
        File.Copy(path, backup);

        var tempFile = Path.GetTempFileName();
        // No migration creates the schema from nothing: the new file starts as the SQLite plugin's
        // seed (the full schema, with every migration recorded as applied).
        File.Delete(tempFile);
        SeedDatabase.CopyTo(tempFile);

        // The finally block below removes the temp file on success and on failure alike.
        try
        {
        // Without pooling, disposing the context closes the file, which also writes the WAL back
        // into it before the file is copied over the original.
        using (var existing = new LiteDBv5Database(path))
        using (var context = new PsuDbContext($"Data Source={tempFile};Pooling=False"))
        {
            // Applies any migration newer than the seed before any rows are added.
            context.Database.Migrate();

            Console.WriteLine($"[{sw.Elapsed}] Moving identities.");
            // Identities go first because app tokens, terminal instances, notifications and jobs
            // look them up by name.
            foreach (var ident in existing.Identities.Get())
            {
                context.Identity.Add(ident);
            }
            
            // LINQ queries on the context read the database, not rows only added to the tracker,
            // so this save is what lets the Identity lookups below find anything.
            context.SaveChanges();
            
            Console.WriteLine($"[{sw.Elapsed}] Moving app tokens.");
            foreach (var appToken in existing.AppTokens.Include(m => m.Identity).Include(m => m.CreatedBy).ToArray())
            {
                if (appToken.Identity != null)
                {
                    // The old store's identity object is swapped for the one already saved here
                    // with the same name; FirstOrDefault leaves null if none matches.
                    appToken.Identity = context.Identity.FirstOrDefault(i => i.Name == appToken.Identity.Name);
                }

                if (appToken.CreatedBy != null)
                {
                    appToken.CreatedBy = context.Identity.FirstOrDefault(i => i.Name == appToken.CreatedBy.Name);
                }

                context.AppToken.Add(appToken);
            }
            
            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving git statuses.");
            foreach (var gitStatus in existing.GitStatus.Get())
            {
                context.GitStatus.Add(gitStatus);
            }
            
            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving git settings.");
            foreach (var gitSetting in existing.GitSettings.Get())
            {
                context.GitSettings.Add(gitSetting);
            }
            
            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving licenses.");
            foreach (var license in existing.Licenses.Get())
            {
                context.Licenses.Add(license);
            }
            
            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving secrets.");
            foreach (var secret in existing.Secrets.Get())
            {
                context.SecretVariables.Add(secret);
            }
            
            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving terminal instances.");
            // Only instances that have an identity are added; the rest are not carried over.
            foreach (var instance in existing.TerminalInstances.Include(m => m.Identity).ToArray())
            {
                if (instance.Identity != null)
                {
                    instance.Identity =
                        context.Identity.FirstOrDefault(i => i.Name == instance.Identity.Name);
                    context.TerminalInstance.Add(instance);
                }
            }
            
            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving terminal history.");
            foreach (var history in existing.TerminalHistories.Include(m => m.TerminalInstance).ToArray())
            {
                if (history.TerminalInstance != null)
                {
                    // Instances are matched on their Terminal value; when no moved instance has
                    // it, FirstOrDefault gives null and the history row is added without one.
                    history.TerminalInstance =
                        context.TerminalInstance.FirstOrDefault(i => i.Terminal == history.TerminalInstance.Terminal);
                }

                context.TerminalHistory.Add(history);
            }

            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving notifications.");
            foreach (var notification in existing.Notifications.Include(m => m.Identity).ToArray())
            {
                if (notification.Identity != null)
                {
                    notification.Identity = context.Identity.FirstOrDefault(i => i.Name == notification.Identity.Name);
                }

                context.Notification.Add(notification);
            }
            
            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving health checks.");
            foreach (var check in existing.HealthChecks.Get())
            {
                context.HealthChecks.Add(check);
            }

            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving computers.");
            foreach (var computer in existing.Computers.Get())
            {
                context.Computer.Add(computer);
            }
            
            context.SaveChanges();

            Console.WriteLine($"[{sw.Elapsed}] Moving variable values.");
            foreach (var variable in existing.VariableValues.Get())
            {
                context.VariableValues.Add(variable);
            }

            context.SaveChanges();

            // Jobs are moved after computers and app tokens, since each job is relinked to those
            // saved rows.
            var jobCount = existing.Jobs.Count();
            Console.WriteLine($"[{sw.Elapsed}] Moving {jobCount} jobs.");
            Console.WriteLine($"[{sw.Elapsed}] Loading {existing.JobOutput.Count()} job output....");
            // All job output is read into memory once and filtered per job further down, rather
            // than queried per job like the other job data.
            var jobOutput = existing.JobOutput.ToArray();
            
            for (var i = 0; i < jobCount; i += 10)
            {
                // Jobs are read in slices of ten, ordered by Id descending, and each slice is
                // saved together at the end of the loop body.
                var jobs = existing.Jobs.Include(m => m.Identity).Include(m => m.Computer).Include(m => m.Children)
                    .Page(x => x.Id, OrderDirection.Descending, i, 10).ToArray();
                
                foreach (var job in jobs)
                {
                    // Only jobs with no parent are handled here; their child jobs are added under
                    // them further down rather than on their own.
                    if (job.ParentJob == null)
                    {
                        if (job.Identity != null)
                        {
                            job.Identity = context.Identity.FirstOrDefault(x => x.Name == job.Identity.Name);
                        }

                        if (job.Computer != null)
                        {
                            job.Computer = context.Computer.FirstOrDefault(x => x.Name == job.Computer.Name);
                        }

                        if (job.ParentJob != null)
                        {
                            job.ParentJob = context.Job.FirstOrDefault(x => x.Id == job.ParentJob.Id);
                        }

                        if (job.AppToken != null)
                        {
                            job.AppToken = context.AppToken.FirstOrDefault(x => x.Id == job.AppToken.Id);
                        }
                        
                        var jobId = job.Id;
                    
                        Console.WriteLine($"[{sw.Elapsed}] Moving job {jobId}.");
                        context.Job.Add(job);

                        // Children are read straight from the old store, so they do not rely on
                        // the Children include on the paged query; their identity and computer are
                        // loaded so they can be matched by name below.
                        var children = existing.Jobs.Include(m => m.Identity).Include(m => m.Computer).Where(m => m.ParentJob.Id == jobId).ToArray();
                        foreach (var child in children)
                        {
                            
                            if (child.Identity != null)
                            {
                                child.Identity = context.Identity.FirstOrDefault(x => x.Name == child.Identity.Name);
                            }

                            if (child.Computer != null)
                            {
                                child.Computer = context.Computer.FirstOrDefault(x => x.Name == child.Computer.Name);
                            }

                            if (child.AppToken != null)
                            {
                                child.AppToken = context.AppToken.FirstOrDefault(x => x.Id == child.AppToken.Id);
                            }

                            // Pointing the child at the newly tracked parent, not the old store's
                            // copy, lets the save write the parent's key into the child row.
                            child.ParentJob = job;
                            context.Job.Add(child);
                        }
                        
                        // Feedback, pipeline output and parameters are read from the old store by
                        // the job's Id and reattached to the tracked job before being added.
                        var feedback = existing.JobFeedback.Where(m => m.Job.Id == jobId).ToArray();
                        foreach (var feed in feedback)
                        {
                            feed.Job = job;
                            context.JobFeedback.Add(feed);
                        }
                        
                        // The null-conditional keeps output rows without a job from throwing; such
                        // rows match no job and are not moved.
                        var output = jobOutput.Where(m => m.Job?.Id == job.Id).ToArray();
                        if (output.Length > 0)
                        {
                            Console.WriteLine($"[{sw.Elapsed}] Moving {output.Length} job output for job {job.Id}.");
                        }
                        foreach (var jout in output)
                        {
                            jout.Job = job;
                            context.JobOutput.Add(jout);
                        }
                        
                        var pipelineOutput = existing.JobPipelineOutput.Where(m => m.Job.Id == jobId).ToArray();
                        foreach (var pipe in pipelineOutput)
                        {
                            pipe.Job = job;
                            context.JobPipelineOutput.Add(pipe);
                        }
                        
                        var parameters = existing.JobParameters.Where(m => m.Job.Id == jobId).ToArray();
                        foreach (var param in parameters)
                        {
                            param.Job = job;
                            context.JobParameter.Add(param);
                        }

                    }
                }

                // One save per slice writes the parent jobs together with every child and related
                // row attached to them above.
                context.SaveChanges();
                Console.WriteLine($"[{sw.Elapsed}] Batch complete. Processed {i + 10} jobs.");
            }
            
            Console.WriteLine($"[{sw.Elapsed}] Performing cleanup.");
            // Both stores are closed here, before the files are swapped, rather than waiting for
            // the end of the using blocks.
            existing.Dispose();
            context.Dispose();

            Thread.Sleep(1000);
            // The original is deleted and the new file copied into its place; the .bak copy made
            // at the start stays, and the temp file is removed in the finally block.
            File.Delete(path);
            File.Copy(tempFile, path);
            
            Console.WriteLine($"[{sw.Elapsed}] Conversion complete.");
        }
        }
        finally
        {
            try
            {
                // An exception thrown from a finally block would replace one already in flight, so
                // a failed delete of the temp file is swallowed.
                File.Delete(tempFile);
            }
            catch (IOException)
            {
            }
        }
    }
}
