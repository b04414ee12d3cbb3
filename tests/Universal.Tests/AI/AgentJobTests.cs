using ChatModelStandIn;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using Universal.Tests.Configuration;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.AI;

public class AgentJobTests
{
    [Fact]
    public async Task PromptJobAnswersThroughTheModelWithTheToolsScriptRunAsAJob()
    {
        await using var model = await ChatModel.StartAsync("http://127.0.0.1:0");
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>());
        await AiRepository.AddAgentAsync(server.App.Services, model.Address);
        using var scope = server.App.Services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

        var response = await scope.ServiceProvider.GetRequiredService<IJobInvokerService>().InvokeAiPrompt(new JobContext
        {
            Environment = "Helper",
            JobParameters = { new JobParameter { Name = "Prompt", Type = "System.String", StringValue = "Use Greet with Name=World" } }
        });
        var job = await scope.ServiceProvider.GetRequiredService<IJobService>().WaitJobAsync(database.GetTable<Job>().Get(response.JobId), 60);

        Assert.True(job.Status == JobStatus.Completed, $"{job.Status} {job.StatusDescription}");
        // The tool's script ran as a job of its own, a child of the prompt job.
        var toolJob = Assert.Single(database.GetTable<Job>().Get(), m => m.ParentJobId == job.Id);
        Assert.Equal("greet.ps1", toolJob.ScriptFullPath);
        Assert.Equal(JobStatus.Completed, toolJob.Status);
        // The model was called with the key from the agent's secret and got the tool's output; its reply is the job's output.
        Assert.All(model.Keys, key => Assert.Equal("local-key", key));
        Assert.Contains(model.Requests, m => m.ToJsonString().Contains("Output - Hello World"));
        var output = await scope.ServiceProvider.GetRequiredService<IJobDataService>().GetJobOutput(job.Id);
        Assert.Contains(output, m => m.Message.Contains("Greet: Output - Hello World"));
    }
}
