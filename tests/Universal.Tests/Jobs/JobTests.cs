using PowerShellUniversal;
using PowerShellUniversal.Services;
using Xunit;

namespace Universal.Tests.Jobs;

public class JobTests
{
    private static async Task<(Job Job, JobOutput[] Output)> InvokeAsync(JobServer server, string script, string environment, params (string Name, string Type, string Value)[] parameters)
    {
        var response = await server.Service<IJobInvokerServiceGrpc>().InvokeScript(new InvokeScriptRequest
        {
            ScriptFullPath = script,
            Environment = environment,
            JobParameters = parameters.Select(m => new JobParameter { Name = m.Name, Type = m.Type, Value = m.Value }).ToList()
        });
        Assert.True(response.JobId > 0, response.ResultType + ": " + response.Message);
        var job = await server.WaitAsync(response.JobId, m => m.Status.IsFinished());
        var jobs = server.Service<IJobDataService>();
        return (job, (await jobs.GetJobOutput(new JobIdRequest { Id = job.Id })).ToArray());
    }

    [Fact]
    public async Task ScriptInvokedOverGrpcRunsInAJobProcessWithItsParameterAndItsOutputAndErrorAreStored()
    {
        await using var server = await JobServer.StartAsync(("hello.ps1", "param($Name) \"Hello $Name\"; Write-Error 'x'"));

        var (job, output) = await InvokeAsync(server, "hello.ps1", "PowerShell 7", ("Name", "System.String", "World"));

        Assert.True(job.Status == JobStatus.Error, job.Status + ": " + job.StatusDescription + string.Join("|", output.Select(m => m.Message)));
        Assert.True(output.Any(m => m.Message?.Contains("Hello World") == true), string.Join("|", output.Select(m => m.Type + ":" + m.Message + ":" + m.Data)));
        Assert.Contains(output, m => m.Type == JobOutputType.Error && m.Message.Contains("x"));
        Assert.NotEqual(Environment.ProcessId, job.ProcessId);
    }

    [Fact]
    public async Task ScriptRunsInTheIntegratedEnvironmentAndItsPipelineOutputIsStored()
    {
        await using var server = await JobServer.StartAsync(("add.ps1", "param([int]$A) $A + 1"));

        var (job, _) = await InvokeAsync(server, "add.ps1", "Integrated", ("A", "System.Int32", "41"));

        Assert.True(job.Status == JobStatus.Completed, job.Status + ": " + job.StatusDescription);
        var pipeline = await server.Service<IJobDataService>().GetJobPipelineOutput(new JobIdRequest { Id = job.Id });
        Assert.True(pipeline.Any(m => m.Data?.Contains(">42<") == true), string.Join("|", pipeline.Select(m => m.Data)));
    }
}
