/*
 * Converts a LiteDB database file to SQLite in place. The original is first copied to a .bak file.
 * Every table is then read through LiteDBv5Database and added to a freshly migrated PsuDbContext
 * in a temporary file, which finally replaces the original. Tables are copied in a fixed order,
 * with SaveChanges after each, because later tables relink their references by querying rows
 * already saved in SQLite, such as identities looked up by name. Jobs go last, in pages of ten;
 * ProcessJob walks each top-level job and its children and attaches their notifications, feedback,
 * output, pipeline output and parameters.
 */
using System;
using System.Diagnostics;
using System.IO;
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
    public static void Convert(string path)
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();

        Console.WriteLine($"[{stopwatch.Elapsed}] Converting LiteDB database to SQLite at {path}.");

        // ChangeExtension replaces the last extension, so psu.db gives psu.bak next to it.
        var backupPath = Path.ChangeExtension(path, "bak");

        Console.WriteLine($"[{stopwatch.Elapsed}] Creating backup at {backupPath}.");

        // File.Copy without overwrite throws if the .bak file already exists, which stops the
        // conversion before any data is read.
        File.Copy(path, backupPath);

        // GetTempFileName creates an empty file, and Migrate below builds the full schema in it;
        // the original file is not touched until the very end.
        var tempPath = Path.GetTempFileName();

        using var litedb = new LiteDBv5Database(path);
        using var sqlitedb = new PsuDbContext($"Data Source={tempPath}");

        // Ensure the SQLite database is migrated to the latest version.
        sqlitedb.Database.Migrate();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving identities.");

        foreach (var item in litedb.Identities.Get())
        {
            sqlitedb.Identity.Add(item);
        }

        // Identities must be saved before anything else. FindIdentityByName queries the SQLite
        // table, and that query does not return rows that have only been added.
        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving app tokens.");

        // The included Identity and CreatedBy are LiteDB objects. Each is replaced with the saved
        // SQLite identity of the same name, compared case-insensitively, or set to null when no
        // name matches.
        foreach (var item in litedb.AppTokens.Include(m => m.Identity).Include(m => m.CreatedBy).ToArray())
        {
            // Find identities by name
            if (item.Identity is not null)
            {
                item.Identity = FindIdentityByName(sqlitedb.Identity, item.Identity.Name);
            }

            if (item.CreatedBy is not null)
            {
                item.CreatedBy = FindIdentityByName(sqlitedb.Identity, item.CreatedBy.Name);
            }

            sqlitedb.AppToken.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving git statuses.");

        foreach (var item in litedb.GitStatus.Get())
        {
            sqlitedb.GitStatus.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving git settings.");

        foreach (var item in litedb.GitSettings.Get())
        {
            sqlitedb.GitSettings.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving licenses.");

        foreach (var item in litedb.Licenses.Get())
        {
            sqlitedb.Licenses.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving secrets.");

        foreach (var item in litedb.Secrets.Get())
        {
            sqlitedb.SecretVariables.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving terminal instances.");

        // Only terminal instances that have an identity are copied; those without one are dropped,
        // so history rows that point at them find no match below.
        foreach (var item in litedb.TerminalInstances.Include(m => m.Identity).ToArray())
        {
            if (item.Identity is not null)
            {
                item.Identity = FindIdentityByName(sqlitedb.Identity, item.Identity.Name);
                sqlitedb.TerminalInstance.Add(item);
            }
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving terminal history.");

        foreach (var item in litedb.TerminalHistories.Include(m => m.TerminalInstance).ToArray())
        {
            if (item.TerminalInstance is not null)
            {
                // History is relinked by the Terminal value, which relies on the instances saved
                // above; if two instances share a Terminal value, the first one returned is used.
                item.TerminalInstance =
                    sqlitedb.TerminalInstance.FirstOrDefault(i => i.Terminal == item.TerminalInstance.Terminal);
            }

            sqlitedb.TerminalHistory.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving notifications.");

        foreach (var item in litedb.Notifications.Include(m => m.Identity).ToArray())
        {
            // Find identities by name
            if (item.Identity is not null)
            {
                item.Identity = FindIdentityByName(sqlitedb.Identity, item.Identity.Name);
            }

            // The job link is cleared because jobs are not in SQLite yet. ProcessJob later finds
            // each saved notification by Id and sets its Job.
            item.Job = null;
            sqlitedb.Notification.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving health checks.");

        foreach (var item in litedb.HealthChecks.Get())
        {
            sqlitedb.HealthChecks.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving computers.");

        foreach (var item in litedb.Computers.Get())
        {
            sqlitedb.Computer.Add(item);
        }

        sqlitedb.SaveChanges();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving variable values.");

        foreach (var item in litedb.VariableValues.Get())
        {
            sqlitedb.VariableValues.Add(item);
        }

        sqlitedb.SaveChanges();

        var jobCount = litedb.Jobs.Count();

        Console.WriteLine($"[{stopwatch.Elapsed}] Moving {jobCount} jobs.");
        Console.WriteLine($"[{stopwatch.Elapsed}] Loading {litedb.JobOutput.Count()} job output....");
        // All job output is read into memory once and filtered per job in ProcessJob, instead of
        // running one LiteDB query per job.
        var jobOutputs = litedb.JobOutput.ToArray();

        // Jobs are read ten at a time, ordered by Id, with SaveChanges after each page; with 25
        // jobs, the pages start at 0, 10 and 20. Child jobs are skipped at this level because
        // ProcessJob reaches them through their parent.
        for (var i = 0; i < jobCount; i+= 10)
        {
            foreach (var item in litedb.Jobs.Include(m => m.Identity)
                                       .Include(m => m.Computer)
                                       .Include(m => m.Children)
                                       .Page(x => x.Id, OrderDirection.Ascending, i, 10).ToArray())
            {
                if (item.ParentJob is null)
                {
                    ProcessJob(litedb, sqlitedb, item, item.Id.ToString(), jobOutputs, stopwatch);
                }
            }
        
            sqlitedb.SaveChanges();
       
            Console.WriteLine($"[{stopwatch.Elapsed}] Batch complete. Processed {i + 10} jobs.");
        }
        
        Console.WriteLine($"[{stopwatch.Elapsed}] Performing cleanup.");
        // Both databases are disposed here, before the files are deleted and copied, rather than
        // at the end of the using scope.
        litedb.Dispose();
        sqlitedb.Dispose();
        
        Thread.Sleep(1000);
        
        File.Delete(path);
        // The converted SQLite file takes the original path, while the backup made at the start
        // keeps the LiteDB data.
        File.Copy(tempPath, path);

        Console.WriteLine($"[{stopwatch.Elapsed}] Conversion complete.");
    }

    /// <summary>
    /// Relinks a job's references to entities already saved in SQLite and adds the job. It then
    /// recurses into the job's children and attaches its dependent rows. jobDesc grows with depth,
    /// so job 40, a child of job 12 under top-level job 5, is logged as "5 -&gt; 12 -&gt; 40".
    /// </summary>
    private static void ProcessJob(LiteDBv5Database litedb, PsuDbContext sqlitedb, Job item, string jobDesc, JobOutput[] jobOutputs, Stopwatch stopwatch)
    {
        if (item.Identity is not null)
        {
            item.Identity = FindIdentityByName(sqlitedb.Identity, item.Identity.Name);
        }

        if (item.Computer is not null)
        {
            // Computers are matched by exact Name, and parent jobs and app tokens by Id; each
            // reference becomes null when no saved row matches.
            item.Computer = sqlitedb.Computer.FirstOrDefault(x => x.Name == item.Computer.Name);
        }

        if (item.ParentJob is not null)
        {
            item.ParentJob = sqlitedb.Job.FirstOrDefault(x => x.Id == item.ParentJob.Id);
        }

        if (item.AppToken is not null)
        {
            item.AppToken = sqlitedb.AppToken.FirstOrDefault(x => x.Id == item.AppToken.Id);
        }
        
        var itemId = item.Id;
                
        Console.WriteLine($"[{stopwatch.Elapsed}] Moving job {jobDesc}.");
    
        sqlitedb.Job.Add(item);

        // Add the child jobs
        foreach (var child in litedb.Jobs.Where(m => m.ParentJob.Id == itemId).ToArray())
        {
            ProcessJob(litedb, sqlitedb, child, jobDesc + $" -> {child.Id}", jobOutputs, stopwatch);

            // Inside the recursive call, the parent lookup queries only saved rows, and this
            // parent has so far only been added, so the child is linked to the in-memory parent
            // here.
            child.ParentJob = item;
            sqlitedb.Job.Add(child);
        }

        // Attach the notifications
        foreach (var notification in litedb.Notifications.Where(m => m.Job.Id == itemId).ToArray())
        {
            // Notifications were saved earlier with no job. The saved copy is found by Id and
            // updated, and a notification that is missing from SQLite is skipped.
            var sqliteNotification = sqlitedb.Notification.FirstOrDefault(n => n.Id == notification.Id);

            if (sqliteNotification is not null)
            {
                sqliteNotification.Job = item;
                sqlitedb.Notification.Update(sqliteNotification);
            }
        }

        // Attach the feedback
        foreach (var feedback in litedb.JobFeedback.Where(m => m.Job.Id == itemId).ToArray())
        {
            feedback.Job = item;
            sqlitedb.JobFeedback.Add(feedback);
        }

        // Attach the job outputs
        var myOutput = jobOutputs.Where(m => m.Job?.Id == item.Id).ToArray();
        
        if (myOutput.Length > 0)
        {
            Console.WriteLine($"[{stopwatch.Elapsed}] Moving {myOutput.Length} job output for job {item.Id}.");
        }
        
        foreach (var output in myOutput)
        {
            output.Job = item;
            sqlitedb.JobOutput.Add(output);
        }

        // Attach the job pipeline outputs
        foreach (var pipelineOutput in litedb.JobPipelineOutput.Where(m => m.Job.Id == itemId).ToArray())
        {
            pipelineOutput.Job = item;
            sqlitedb.JobPipelineOutput.Add(pipelineOutput);
        }

        // Attach the job parameters
        foreach (var jobParameter in litedb.JobParameters.Where(m => m.Job.Id == itemId).ToArray())
        {
            jobParameter.Job = item;
            sqlitedb.JobParameter.Add(jobParameter);
        }
    }

    private static Identity? FindIdentityByName(IQueryable<Identity> identities, string name)
    {
        return identities.ToList().FirstOrDefault(x => x.Name.EqualsIgnoreCase(name));
    }
}
