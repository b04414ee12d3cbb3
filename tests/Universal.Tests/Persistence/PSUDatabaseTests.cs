using LiteDB;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.SQLite;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Persistence;

public class PSUDatabaseTests
{
    /// <summary>
    /// A LiteDB v5 database as the older releases wrote it: identities, scripts, a computer, a job
    /// with a child job, output and a parameter, in the collections the reader maps.
    /// </summary>
    private static void CreateLiteDb(string path)
    {
        // The reader's static constructor sets the collection references on the global mapper.
        new LiteDBv5Database(path).Dispose();
        using var repository = new LiteRepository(path);
        var admin = new Identity { Name = "admin" };
        var user = new Identity { Name = "user1" };
        repository.Insert(admin);
        repository.Insert(user);
        var script = new Script("Hello.ps1") { Name = "Hello.ps1" };
        repository.Insert(script, "script");
        var computer = new Computer { Name = "node1" };
        repository.Insert(computer);
        var time = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var job = new Job { Identity = admin, Script = script, ScriptFullPath = "Hello.ps1", Status = JobStatus.Completed, Computer = computer, CreatedTime = time };
        repository.Insert(job);
        repository.Insert(new Job { Identity = admin, Script = script, ScriptFullPath = "Hello.ps1", ParentJob = job, CreatedTime = time });
        repository.Insert(new Job { Identity = user, ScriptFullPath = "Report.ps1", Status = JobStatus.Failed, CreatedTime = time });
        repository.Insert(new JobOutput { Job = job, Message = "Hello World", Timestamp = time });
        repository.Insert(new JobParameter { Job = job, Name = "Name", Value = System.Management.Automation.PSSerializer.Serialize("World") });
    }

    private static void Run(params string[] args) => typeof(PSUDatabase.LiteDBConverter).Assembly.EntryPoint.Invoke(null, new object[] { args });

    [Fact]
    public void ConvertsALiteDbDatabaseToSqliteInPlaceAndMigratesIt()
    {
        var folder = Directory.CreateTempSubdirectory("psu-litedb-").FullName;
        var path = Path.Combine(folder, "database.db");
        try
        {
            CreateLiteDb(path);

            Run("--Path", path);

            Assert.True(File.Exists(Path.Combine(folder, "database.bak")));
            using (var context = new PsuDbContext($"Data Source={path};Pooling=False"))
            {
                Assert.Equal(new[] { "admin", "user1" }, context.Identity.OrderBy(m => m.Id).Select(m => m.Name));
                var jobs = context.Job.Include(m => m.Computer).OrderBy(m => m.Id).ToArray();
                Assert.Equal(new[] { "Hello.ps1", "Hello.ps1", "Report.ps1" }, jobs.Select(m => m.ScriptFullPath));
                Assert.Equal(new[] { "admin", "admin", "user1" }, jobs.Select(m => m.Identity?.Name));
                Assert.Equal("node1", jobs[0].Computer.Name);
                Assert.Equal(jobs[0].Id, jobs[1].ParentJobId);
                Assert.Equal("Name", Assert.Single(jobs[0].Parameters).Name);
                Assert.Equal("Hello World", context.JobOutput.Single(m => m.Job.Id == jobs[0].Id).Message);
            }

            Run("--Migrate", "--Path", path);

            using (var context = new PsuDbContext($"Data Source={path};Pooling=False"))
            {
                Assert.Equal(3, context.Job.Count());
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
