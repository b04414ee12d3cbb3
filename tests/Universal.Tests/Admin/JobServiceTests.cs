using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using Xunit;
using ScriptModel = PowerShellUniversal.Script;

namespace Universal.Tests.Admin;

public class JobServiceTests
{
    [Fact]
    public async Task AnAppTokenRunsAScriptReadsTheJobAndItsOutputAndStopsARunningJob()
    {
        await using var server = await AdminServer.StartAsync();
        long helloId, waitId;
        using (var scope = server.App.Services.CreateScope())
        {
            var scripts = scope.ServiceProvider.GetRequiredService<IModelService<ScriptModel>>();
            helloId = (await scripts.CreateAsync(new ScriptModel { Name = "Hello.ps1", FullPath = "Hello.ps1", Content = "'Hello from a job'" })).Id;
            waitId = (await scripts.CreateAsync(new ScriptModel { Name = "Wait.ps1", FullPath = "Wait.ps1", Content = "Start-Sleep -Seconds 120" })).Id;
        }

        var channel = server.Channel(await server.GrantTokenAsync("admin", "Administrator"));
        var automation = new AutomationService.AutomationServiceClient(channel);
        var jobs = new JobService.JobServiceClient(channel);

        var run = await automation.RunScriptAsync(new RunScriptRequest { ScriptId = helloId.ToString(), QuickRun = true });
        var job = await WaitAsync(jobs, run.JobId, status => status is "Completed" or "Failed" or "Error");
        Assert.Equal("Completed", job.Status);
        Assert.Contains((await jobs.ListJobsAsync(new ListJobsRequest())).Jobs, item => item.Resource.Id == run.JobId);
        Assert.Equal(run.JobId, (await jobs.GetJobDetailsAsync(new GetJobDetailsRequest { Id = run.JobId })).Job.Resource.Id);
        var output = await jobs.ReadJobOutputAsync(new ReadJobOutputRequest { JobId = run.JobId, MaximumRecords = 100 });
        Assert.Contains(output.Records, record => record.Message.Contains("Hello from a job"));

        var waiting = await automation.RunScriptAsync(new RunScriptRequest { ScriptId = waitId.ToString(), QuickRun = true });
        await WaitAsync(jobs, waiting.JobId, status => status == "Running");
        await jobs.CancelJobsAsync(new JobActionRequest { JobIds = { waiting.JobId } });
        Assert.Equal("Canceled", (await WaitAsync(jobs, waiting.JobId, status => status is "Canceled" or "Completed" or "Failed")).Status);
    }

    private static async Task<Job> WaitAsync(JobService.JobServiceClient jobs, string id, Func<string, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        var job = await jobs.GetJobAsync(new GetJobRequest { Id = id });
        while (!done(job.Status) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
            job = await jobs.GetJobAsync(new GetJobRequest { Id = id });
        }

        return job;
    }
}
