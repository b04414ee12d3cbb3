using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using Universal.Tests.Jobs;
using Xunit;

namespace Universal.Tests.Schedules;

public class ScheduleTests
{
    private static async Task<Job> WaitForScheduledJobAsync(JobServer server, string scheduleName, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var job = server.Database.GetTable<Job>().Where(m => m.Schedule == scheduleName).ToArray().FirstOrDefault();
            if (job != null)
                return await server.WaitAsync(job.Id, m => m.Status.IsFinished());
            await Task.Delay(500);
        }

        return null;
    }

    [Fact]
    public async Task CronScheduleFromSchedulesScriptIsRegisteredInItsTimeZoneRunsItsScriptAndPausedOneIsNot()
    {
        await using var server = await JobServer.StartAsync(new[] { ("time.ps1", "\"ran at $(Get-Date -Format o)\"") }, new[]
        {
            (".universal/schedules.ps1", "New-PSUSchedule -Name 'Berlin' -Script 'time.ps1' -Cron '30 6 * * *' -TimeZone 'Europe/Berlin' -Environment 'Integrated'\n" +
                                         "New-PSUSchedule -Name 'Held' -Script 'time.ps1' -Cron '* * * * *' -Paused")
        });
        var schedules = server.Database.GetTable<Schedule>().ToArray();
        var ids = schedules.ToDictionary(m => m.Name, m => server.App.Services.GetRequiredService<INodeNameService>().GetScheduleId(m));

        using (var connection = server.App.Services.GetRequiredService<JobStorage>().GetConnection())
        {
            var recurring = connection.GetRecurringJobs(ids.Values);
            var berlin = Assert.Single(recurring, m => m.Id == ids["Berlin"] && !m.Removed);
            Assert.Equal(("30 6 * * *", "Europe/Berlin"), (berlin.Cron, berlin.TimeZoneId));
            var next = TimeZoneInfo.ConvertTimeFromUtc(berlin.NextExecution.Value, TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
            Assert.Equal((6, 30), (next.Hour, next.Minute));
            Assert.DoesNotContain(recurring, m => m.Id == ids["Held"] && !m.Removed);
        }

        // Invoke-PSUSchedule: the schedule's script runs now as a job of the schedule.
        await server.Service<IScheduleService>().TriggerAsync(new LongRequest(schedules.Single(m => m.Name == "Berlin").Id));
        var job = await WaitForScheduledJobAsync(server, "Berlin", 30);
        Assert.NotNull(job);
        Assert.Equal(JobStatus.Completed, job.Status);
        Assert.Contains(server.Database.GetTable<JobOutput>().Where(m => m.JobId == job.Id).ToArray(), m => m.Message.StartsWith("ran at"));
    }

    [Fact]
    public async Task OneTimeScheduleCreatedThroughTheScheduleServiceFiresAtItsTimeAndIsThenDeleted()
    {
        await using var server = await JobServer.StartAsync(("time.ps1", "\"ran at $(Get-Date -Format o)\""));

        var oneTime = DateTime.UtcNow.AddSeconds(2);
        await server.Service<IScheduleService>().CreateAsync(new ModelOperationContext<Schedule>(new Schedule
        {
            Name = "Soon", Script = "time.ps1", Environment = "Integrated", OneTime = oneTime
        }));

        var job = await WaitForScheduledJobAsync(server, "Soon", 40);
        Assert.NotNull(job);
        Assert.Equal(JobStatus.Completed, job.Status);
        Assert.True(job.CreatedTime >= oneTime.AddSeconds(-1));
        Assert.Empty(server.Database.GetTable<Schedule>().ToArray());
    }

    [Fact]
    public async Task ContinuousScheduleRunsAgainDelayAfterEachRunEnds()
    {
        await using var server = await JobServer.StartAsync(new[] { ("time.ps1", "\"ran at $(Get-Date -Format o)\"") }, new[]
        {
            (".universal/schedules.ps1", "New-PSUSchedule -Name 'Loop' -Script 'time.ps1' -Continuous -Delay '00:00:08' -Environment 'Integrated'")
        });

        var deadline = DateTime.UtcNow.AddSeconds(60);
        Job[] jobs;
        while ((jobs = server.Database.GetTable<Job>().Where(m => m.Schedule == "Loop").ToArray().OrderBy(m => m.Id).ToArray()).Length < 2 && DateTime.UtcNow < deadline)
            await Task.Delay(500);

        Assert.True(jobs.Length >= 2, "the continuous schedule ran " + jobs.Length + " time(s)");
        Assert.True(jobs[1].CreatedTime - jobs[0].EndTime >= TimeSpan.FromSeconds(7), $"second run {jobs[1].CreatedTime:o} after the first ended {jobs[0].EndTime:o}");
    }

    [Fact]
    public async Task ScheduleWhoseConditionIsNotMetCreatesNoJob()
    {
        await using var server = await JobServer.StartAsync(new[] { ("time.ps1", "\"ran at $(Get-Date -Format o)\"") }, new[]
        {
            (".universal/schedules.ps1", "New-PSUSchedule -Script 'time.ps1' -Cron '0 0 1 1 *' -Condition { $false } -Environment 'Integrated'\n" +
                                         "New-PSUSchedule -Script 'time.ps1' -Cron '0 0 1 1 *' -Condition { $Schedule.Script -eq 'time.ps1' } -Environment 'Integrated'")
        });
        var schedules = server.Database.GetTable<Schedule>().ToArray().OrderBy(m => m.Id).ToArray();
        foreach (var schedule in schedules)
            await server.Service<IScheduleService>().TriggerAsync(new LongRequest(schedule.Id));

        Assert.Equal(JobStatus.Completed, (await WaitForScheduledJobAsync(server, null, 30))?.Status);
        await Task.Delay(3000);
        Assert.Equal(schedules[1].Id, Assert.Single(server.Database.GetTable<Job>().ToArray()).ScheduleId);
    }

    [Fact]
    public async Task TriggerOnJobFailureIsALicensedFeatureAndStartsNothingOnAnUnlicensedServer()
    {
        await using var server = await JobServer.StartAsync(("fail.ps1", "throw 'boom'"), ("onfail.ps1", "'failure seen'"));
        await server.Service<IModelService<Trigger>>().CreateAsync(new ModelOperationContext<Trigger>(new Trigger
        {
            Name = "OnFail", EventType = EventType.JobFailed, Script = "fail.ps1", TriggerScript = "onfail.ps1", Environment = "Integrated"
        }));

        var response = await server.Service<IJobInvokerServiceGrpc>().InvokeScript(new InvokeScriptRequest { ScriptFullPath = "fail.ps1", Environment = "Integrated" });
        var failed = await server.WaitAsync(response.JobId, m => m.Status.IsFinished());
        await Task.Delay(2000);

        Assert.Equal(JobStatus.Failed, failed.Status);
        Assert.Empty(server.Database.GetTable<Job>().Where(m => m.ScriptFullPath == "onfail.ps1").ToArray());
    }
}
