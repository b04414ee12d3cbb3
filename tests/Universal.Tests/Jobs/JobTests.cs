using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Jobs;

public class JobTests
{
    /// <summary>
    /// A Job row as the invoker inserts it, queued to the dispatcher on Hangfire.
    /// </summary>
    private static async Task<long> QueueAsync(JobServer server, string script, string environment, params (string Name, string Value)[] parameters)
    {
        var job = await server.Database.GetTable<Job>().InsertAsync(new Job { ScriptFullPath = script, Environment = environment, CreatedTime = DateTime.UtcNow, Type = JobType.Script });
        foreach (var (name, value) in parameters)
            await server.Database.GetTable<JobParameter>().InsertAsync(new JobParameter { Job = job, Name = name, Value = value });
        using (var scope = server.App.Services.CreateScope()) await scope.ServiceProvider.GetRequiredService<JobDispatcher>().Execute(job.Id);
        return job.Id;
    }

    [Fact]
    public async Task ScriptRunsAsAJobInAJobProcessWithItsParameterAndItsOutputAndErrorAreStored()
    {
        await using var server = await JobServer.StartAsync(("hello.ps1", "param($Name) \"Hello $Name\"; Write-Error 'x'"));

        var jobId = await QueueAsync(server, "hello.ps1", "PowerShell 7", ("Name", "World"));

        var job = await server.WaitAsync(jobId, m => m.Status.IsFinished());
        var output = server.Database.GetTable<JobOutput>().Where(m => m.JobId == jobId).ToArray();
        Assert.True(job.Status == JobStatus.Error, job.Status + ": " + job.StatusDescription + string.Join("|", output.Select(m => m.Message)));
        Assert.Contains(output, m => m.Message.Contains("Hello World"));
        Assert.Contains(output, m => m.Type == JobOutputType.Error && m.Message.Contains("x"));
        Assert.NotEqual(Environment.ProcessId, job.ProcessId);
    }
}
