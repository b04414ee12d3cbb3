/*
 * Migrates a LiteDB data file to SQLite in place. It copies the original to a .bak file, builds a
 * fresh schema in a temporary SQLite file, copies each entity set across in dependency order, then
 * replaces the original file with the temporary one. Identities are saved first because later sets
 * relink their identity references through name lookups against the new database. Notifications
 * are copied without jobs and relinked as their job is moved. Jobs are walked from root jobs in
 * batches, and ProcessJob recursively moves each job tree with its feedback, output, pipeline
 * output and parameters.
 */
using LiteDB;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.SQLite;
using UniversalAutomation;

namespace PSUDatabase
{
    public class LiteDBConverter
    {
        public static void Convert(string path)
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            Console.WriteLine($"[{sw.Elapsed}] Converting LiteDB database to SQLite at {path}.");

            // File.Copy without overwrite throws if the .bak file already exists, so a leftover
            // backup stops the conversion before anything is changed.
            var backup = Path.ChangeExtension(path, "bak");
            Console.WriteLine($"[{sw.Elapsed}] Creating backup at {backup}.");
            File.Copy(path, backup);

            // GetTempFileName creates an empty file, and Migrate then lays the SQLite schema into
            // it. If anything fails before cleanup, the original file is untouched and only this
            // temp file is removed in the finally block.
            var filePath = Path.GetTempFileName();
            try
            {
            using (var pusDatabase = new LiteDBv5Database(path))
            using (var psuDatabase = new PsuDbContext($"Data Source={filePath}", null!))
            {
                psuDatabase.Database.Migrate();

                Console.WriteLine($"[{sw.Elapsed}] Moving identities.");
                foreach (var item in pusDatabase.Identities.Get())
                {
                    psuDatabase.Identity.Add(item);
                }
                // This save must come before any later set relinks identities. FindIdentityByName
                // queries the database and does not see rows that are only added to the context.
                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving app tokens.");
                // Navigations loaded from LiteDB are swapped for the matching SQLite identities.
                // The new context then links to rows it already has instead of adding copies of
                // them.
                foreach (var item in pusDatabase.AppTokens.Include(m => m.Identity).Include(m => m.CreatedBy).ToArray()) {
                    if (item.Identity is not null) {
                        item.Identity = FindIdentityByName(psuDatabase.Identity, item.Identity.Name);
                    }
                    if (item.CreatedBy is not null) {
                        item.CreatedBy = FindIdentityByName(psuDatabase.Identity, item.CreatedBy.Name);
                    }
                    psuDatabase.AppToken.Add(item);
                }

                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving git statuses.");
                foreach (var item in pusDatabase.GitStatus.Get())
                {
                    psuDatabase.GitStatus.Add(item);
                }
                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving git settings.");
                foreach (var item in pusDatabase.GitSettings.Get())
                {
                    psuDatabase.GitSettings.Add(item);
                }
                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving licenses.");
                foreach (var item in pusDatabase.Licenses.Get())
                {
                    psuDatabase.Licenses.Add(item);
                }

                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving secrets.");
                foreach (var item in pusDatabase.Secrets.Get())
                {
                    psuDatabase.SecretVariables.Add(item);
                }

                psuDatabase.SaveChanges();
                Console.WriteLine($"[{sw.Elapsed}] Moving terminal instances.");
                // Terminal instances without an identity are dropped, not added.
                foreach (var item in pusDatabase.TerminalInstances.Include(m => m.Identity).ToArray())
                {
                    if (item.Identity is not null)
                    {
                        item.Identity = FindIdentityByName(psuDatabase.Identity, item.Identity.Name);
                        psuDatabase.TerminalInstance.Add(item);
                    }
                }

                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving terminal history.");
                foreach (var item in pusDatabase.TerminalHistories.Include(m => m.TerminalInstance).ToArray())
                {
                    if (item.TerminalInstance is not null)
                    {
                        // Matches by Terminal against instances already saved. If none matches,
                        // the history row is still added with no instance.
                        item.TerminalInstance = psuDatabase.TerminalInstance.FirstOrDefault(i => i.Terminal == item.TerminalInstance.Terminal);
                    }
                    psuDatabase.TerminalHistory.Add(item);
                }

                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving notifications.");
                foreach (var item in pusDatabase.Notifications.Include(m => m.Identity).ToArray()) 
                { 
                    if (item.Identity is not null)
                    {
                        item.Identity = FindIdentityByName(psuDatabase.Identity, item.Identity.Name);
                    }
                    // The job link is cleared because no jobs exist in SQLite yet. ProcessJob
                    // later reloads each notification by Id and sets its job.
                    item.Job = null as Job;
                    psuDatabase.Notification.Add(item);
                }

                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving health checks.");
                foreach (var item in pusDatabase.HealthChecks.Get())
                {
                    psuDatabase.HealthChecks.Add(item);
                }

                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving computers.");
                foreach (var item in pusDatabase.Computers.Get())
                {
                    psuDatabase.Computer.Add(item);
                }

                psuDatabase.SaveChanges();

                Console.WriteLine($"[{sw.Elapsed}] Moving variable values.");
                foreach (var item in pusDatabase.VariableValues.Get())
                {
                    psuDatabase.VariableValues.Add(item);
                }

                psuDatabase.SaveChanges();
                var total = pusDatabase.Jobs.Count();
                Console.WriteLine($"[{sw.Elapsed}] Moving {total} jobs.");
                Console.WriteLine($"[{sw.Elapsed}] Loading {pusDatabase.JobOutput.Count()} job output....");
                // All job output is read into memory once and filtered per job in ProcessJob,
                // instead of querying LiteDB for every job.
                var jobOutputs = pusDatabase.JobOutput.ToArray();

                for (int i = 0; i < total; i += 10)
                {

                    foreach (var job in pusDatabase.Jobs.Include(m => m.Identity).Include(m => m.Computer)
                        .Include(m => m.Children).Page(x => x.Id, OrderDirection.Ascending, page: i, pageSize: 10).ToArray())
                    {
                        // Only root jobs start a walk. Child jobs are moved by the recursion in
                        // ProcessJob, under their root.
                        if (job.ParentJob is null)
                        {
                            ProcessJob(pusDatabase, psuDatabase, job, job.Id.ToString(), jobOutputs, sw);
                        }
                    }

                    // Each batch is saved separately, so job trees are written about ten roots at
                    // a time.
                    psuDatabase.SaveChanges();

                    Console.WriteLine($"[{sw.Elapsed}] Batch complete. Processed {i + 10} jobs.");
                }



                Console.WriteLine($"[{sw.Elapsed}] Performing cleanup.");
                // Disposing here, before the using blocks end, releases both files. The original
                // can then be deleted and the temp file copied over it.
                pusDatabase.Dispose();
                psuDatabase.Dispose();

                // Delete the old database file
                // Wait a second, this may help with file handler lock
                Thread.Sleep(1000);
                File.Delete(path);
                // Copying rather than moving leaves the temp file in place for the finally block
                // to delete.
                File.Copy(filePath, path);

                Console.WriteLine($"[{sw.Elapsed}] Conversion complete.");
            }
            }
            finally
            {
                // An IOException while deleting the temp file is ignored. This keeps it from
                // replacing the conversion's own outcome or exception.
                try
                {
                    File.Delete(filePath);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Moves one job and everything attached to it, then recurses into its children. jobDesc
        /// grows per level, for example 1 -&gt; 5 -&gt; 9 for a grandchild, and is used only in log
        /// lines. Nothing is saved here; the caller saves once per batch.
        /// </summary>
        private static void ProcessJob(LiteDBv5Database litedb, PsuDbContext sqlitedb, Job item, string jobDesc, JobOutput[] jobOutputs, System.Diagnostics.Stopwatch stopwatch)
        {


            // Each reference is replaced with the SQLite entity of the same name or Id, or with
            // null if none is found. This stops Add from inserting copies of the LiteDB objects.
            if (item.Identity is not null)
            {
                item.Identity = FindIdentityByName(sqlitedb.Identity, item.Identity.Name);
            }

            if (item.Computer is not null)
            {
                item.Computer = sqlitedb.Computer.FirstOrDefault(x => x.Name == item.Computer.Name);
            }

            if (item.ParentJob is not null)
            {
                // For a child job, the parent was only added in this batch, not saved, so this
                // query finds nothing. The caller restores the link after the recursive call
                // returns.
                item.ParentJob = sqlitedb.Job.FirstOrDefault(x => x.Id == item.ParentJob.Id);
            }

            if (item.AppToken is not null)
            {
                item.AppToken = sqlitedb.AppToken.FirstOrDefault(x => x.Id == item.AppToken.Id);
            }

            var jobId = item.Id;
            Console.WriteLine($"[{stopwatch.Elapsed}] Moving job {jobDesc}.");
            sqlitedb.Job.Add(item);

            // Children are queried from LiteDB by parent Id rather than taken from the Children
            // collection included by the caller.
            foreach (var job in litedb.Jobs.Where(m => m.ParentJob.Id == jobId).ToArray())
            {
                ProcessJob(litedb, sqlitedb, job, jobDesc + $" -> {job.Id}", jobOutputs, stopwatch);
                // Points the child at the parent entity tracked in this context, replacing the
                // null left by the lookup inside the recursive call.
                job.ParentJob = item;
                sqlitedb.Job.Add(job);
            }

            foreach (var notification in litedb.Notifications.Where(m => m.Job.Id == jobId).ToArray())
            {
                // Notifications were saved earlier without a job. The saved row is loaded by Id
                // and given this job; notifications missing from SQLite are skipped.
                var notificationToUpdate = sqlitedb.Notification.FirstOrDefault(n => n.Id == notification.Id);
                if (notificationToUpdate != null)
                {
                    notificationToUpdate.Job = item;
                    sqlitedb.Notification.Update(notificationToUpdate);
                }
            }

            foreach (var feedback in litedb.JobFeedback.Where(m => m.Job.Id == jobId).ToArray())
            {
                feedback.Job = item;
                sqlitedb.JobFeedback.Add(feedback);
            }

            // Job?.Id tolerates outputs that have no job. Outputs whose job is never moved are
            // never added.
            var jobs = jobOutputs.Where(m => m.Job?.Id == item.Id).ToArray();
            if (jobs.Length > 0)
            {
                Console.WriteLine($"[{stopwatch.Elapsed}] Moving {jobs.Length} job output for job {item.Id}.");
            }
            foreach (var jobOutput in jobs)
            {
                jobOutput.Job = item;
                sqlitedb.JobOutput.Add(jobOutput);
            }

            foreach (var jobOutput in litedb.JobPipelineOutput.Where(m => m.Job.Id == jobId).ToArray())
            {
                jobOutput.Job = item;
                sqlitedb.JobPipelineOutput.Add(jobOutput);
            }

            foreach (var jobOutput in litedb.JobParameters.Where(m => m.Job.Id == jobId).ToArray())
            {
                jobOutput.Job = item;
                sqlitedb.JobParameter.Add(jobOutput);
            }
        }

        /// <summary>
        /// Loads every identity into memory on each call and compares names with EqualsIgnoreCase.
        /// Returns the first match, or null if there is none.
        /// </summary>
        private static Identity? FindIdentityByName(IQueryable<Identity> identities, string name)
        {
            return identities.ToList().FirstOrDefault(x => x.Name.EqualsIgnoreCase(name));
        }
    }
}
