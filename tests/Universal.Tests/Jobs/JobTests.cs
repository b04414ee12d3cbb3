using PowerShellUniversal;
using PowerShellUniversal.Services;
using Universal.Tests.Workflows;
using Xunit;

namespace Universal.Tests.Jobs;

public class JobTests
{
    private static async Task<long> StartAsync(JobServer server, string script, string environment, params (string Name, string Type, string Value)[] parameters)
    {
        var response = await server.Service<IJobInvokerServiceGrpc>().InvokeScript(new InvokeScriptRequest
        {
            ScriptFullPath = script,
            Environment = environment,
            JobParameters = parameters.Select(m => new JobParameter { Name = m.Name, Type = m.Type, Value = m.Value }).ToList()
        });
        Assert.True(response.JobId > 0, response.ResultType + ": " + response.Message);
        return response.JobId;
    }

    private static async Task<(Job Job, JobOutput[] Output)> InvokeAsync(JobServer server, string script, string environment, params (string Name, string Type, string Value)[] parameters)
    {
        var job = await server.WaitAsync(await StartAsync(server, script, environment, parameters), m => m.Status.IsFinished());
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

    [Fact]
    public async Task StoppingARunningJobCancelsItsProcess()
    {
        await using var server = await JobServer.StartAsync(("sleep.ps1", "'started'; Start-Sleep 600"));
        var jobId = await StartAsync(server, "sleep.ps1", "PowerShell 7");
        var running = await server.WaitAsync(jobId, m => m.Status == JobStatus.Running && m.ProcessId != 0);
        Assert.Equal(JobStatus.Running, running.Status);

        await server.Service<IPublicClient>().StopJob(new JobIdRequest { Id = jobId });

        var job = await server.WaitAsync(jobId, m => m.Status.IsFinished(), 90);
        Assert.Equal(JobStatus.Canceled, job.Status);
    }

    [Fact]
    public async Task StoppingTheServerEndsItsRunningJobCanceled()
    {
        await using var server = await JobServer.StartAsync(("sleep.ps1", "'started'; Start-Sleep 600"));
        var jobId = await StartAsync(server, "sleep.ps1", "Integrated");
        Assert.Equal(JobStatus.Running, (await server.WaitAsync(jobId, m => m.Status == JobStatus.Running)).Status);

        var stop = server.App.StopAsync();
        Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(60))));
        Assert.Equal(JobStatus.Canceled, server.Database.GetTable<Job>().Get(jobId).Status);
    }

    [Fact]
    public async Task RetryingAWorkflowJobRunsTheWorkflowAgain()
    {
        await using var server = await JobServer.StartAsync(("check.ps1", "5"), ("big.ps1", "'big'"), ("small.ps1", "'small'"));
        var first = await WorkflowRepository.RunAsync(server.App.Services);
        Assert.True(first.Status == JobStatus.Completed, first.Status + ": " + first.StatusDescription);

        var response = await server.Service<IJobInvokerServiceGrpc>().RetryJob(new RetryJobRequest { JobId = first.Id });
        Assert.True(response.JobId > 0, response.ResultType + ": " + response.Message);
        var retry = await server.WaitAsync(response.JobId, m => m.Status.IsFinished());

        Assert.Equal((JobType.Workflow, "Nightly"), (retry.Type, retry.ScriptFullPath));
        Assert.True(retry.Status == JobStatus.Completed, retry.Status + ": " + retry.StatusDescription);
    }

    [Fact]
    public async Task ScriptRunsInAnEnvironmentFromEnvironmentsScriptWithItsModules()
    {
        await using var server = await JobServer.StartAsync(new[] { ("greet.ps1", "Get-Greeting") }, new[]
        {
            ("Modules/Greet/Greet.psm1", "function Get-Greeting { 'Hi from Greet' }"),
            (".universal/environments.ps1", "New-PSUEnvironment -Name 'Greeter' -Path 'pwsh' -Modules 'Greet' -PSModulePath (Join-Path $RepositoryPath 'Modules')")
        });

        var (job, output) = await InvokeAsync(server, "greet.ps1", "Greeter");

        Assert.True(job.Status == JobStatus.Completed, job.Status + ": " + string.Join("|", output.Select(m => m.Message)));
        Assert.Equal("Greeter", job.Environment);
        Assert.Contains(output, m => m.Message == "Hi from Greet");
    }

    [Fact]
    public async Task AJobRunAsACredentialThatDisablesRunAsSupportIsRefused()
    {
        await using var server = await JobServer.StartAsync(new[] { ("who.ps1", "'ran'") }, new[]
        {
            (".universal/scripts.ps1", "New-PSUScript -Name 'who.ps1' -Path 'who.ps1' -Credential 'NoRunAs'"),
            (".universal/variables.ps1", "New-PSUVariable -Name 'NoRunAs' -Type 'PSCredential' -Vault 'Database' -DisableRunAsSupport")
        });

        var (job, _) = await InvokeAsync(server, "who.ps1", "PowerShell 7");

        Assert.Equal(JobStatus.Failed, job.Status);
        Assert.Equal("The credential 'NoRunAs' can not be used for Run As support.", job.StatusDescription);
    }

    [Fact]
    public void APlainTextJobLogReadsAsItsText()
    {
        Assert.Equal("first line\nsecond line", new JobLog { Id = 1, Log = "first line\nsecond line" }.ToString());
    }

    [Theory]
    [InlineData("PowerShell 7")]
    [InlineData("Lean")]
    public async Task AJobIsRefusedACredentialForARoleWhoseNameOnlyContainsTheCredentialsRole(string environment)
    {
        await using var server = await JobServer.StartAsync(new[] { ("who.ps1", "'ran'") }, new[]
        {
            (".universal/scripts.ps1", "New-PSUScript -Name 'who.ps1' -Path 'who.ps1' -Credential 'AdminOnly'"),
            (".universal/variables.ps1", "New-PSUVariable -Name 'AdminOnly' -Type 'PSCredential' -Vault 'Database' -Role 'Admin'"),
            (".universal/environments.ps1", "New-PSUEnvironment -Name 'PowerShell 7' -Path 'pwsh'; New-PSUEnvironment -Name 'Lean' -Path 'pwsh' -Minimal")
        });

        var (job, _) = await InvokeAsync(server, "who.ps1", environment);

        Assert.Equal(JobStatus.Failed, job.Status);
        Assert.Equal("The credential 'AdminOnly' can not be used for the roles 'Administrator'.", job.StatusDescription);
    }

    [Fact]
    public async Task RetryingAJobNeedsAccessToTheJobBeyondRunningScripts()
    {
        await using var server = await JobServer.StartAsync(("hello.ps1", "'hello'"));
        var (first, _) = await InvokeAsync(server, "hello.ps1", "Integrated");
        var jobCount = server.Database.GetTable<Job>().Get().Count();

        var response = await server.Service<IJobInvokerServiceGrpc>("jobs-executor", "Execute").RetryJob(new RetryJobRequest { JobId = first.Id });

        Assert.Equal(ResponseType.NotAuthorized, response.ResultType);
        Assert.Equal(jobCount, server.Database.GetTable<Job>().Get().Count());
    }
}
