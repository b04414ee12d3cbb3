using System.Management.Automation;
using System.Management.Automation.Runspaces;
using AutomationService = Daldevel.PowerShellUniversal.Admin.V1.AutomationService;
using StartTestingRequest = Daldevel.PowerShellUniversal.Admin.V1.StartTestingRequest;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Testing;
using Universal.Tests.Admin;
using Universal.Tests.Apis;
using Xunit;

namespace Universal.Tests.Pester;

public class PesterTests
{
    private const string SampleTests = """
        Describe 'Sample' {
            It 'adds' { 1 + 1 | Should -Be 2 }
            It 'fails' { 1 + 1 | Should -Be 3 }
        }
        """;

    /// <summary>Invoke-PSUTest against the server, waiting for the run, with its suite.</summary>
    private static async Task<(PSObject Result, PowerShell Shell)> InvokeTestAsync(ApiServer server, string path)
    {
        var shell = PowerShell.Create(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));
        shell.Runspace.Open();
        shell.AddCommand("Import-Module").AddParameter("Name", typeof(PowerShellUniversal.GrpcCommand).Assembly.Location).Invoke();
        shell.Commands.Clear();
        shell.AddScript("param($Url, $Token, $Path) Invoke-PSUTest -Path $Path -Wait -IncludeSuite -Timeout 120 -ComputerName $Url -AppToken $Token")
            .AddParameter("Url", server.Client.BaseAddress!.ToString().TrimEnd('/'))
            .AddParameter("Token", server.GrantToken("tester", "Administrator"))
            .AddParameter("Path", path);
        var output = await Task.Run(() => shell.Invoke());
        return (output.SingleOrDefault(), shell);
    }

    [Fact]
    public async Task ATestFileInTheRepositoryRunsWithPesterAndItsResultsAreStored()
    {
        await using var server = await ApiServer.StartAsync(("tests/Sample.Tests.ps1", SampleTests));
        using (var scope = server.App.Services.CreateScope())
            Assert.Contains(scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TestFile>().Get(), file => file.Path == Path.Combine("tests", "Sample.Tests.ps1"));

        var (result, shell) = await InvokeTestAsync(server, "tests/Sample.Tests.ps1");
        using (shell)
            Assert.False(shell.HadErrors, string.Join(Environment.NewLine, shell.Streams.Error));

        var run = (TestRun)result.Properties["Run"].Value;
        Assert.Equal(TestResultStatus.Finished, run.Status);
        Assert.Equal((2, 1, 0), (run.Total, run.FailureCount, run.ErrorCount));
        // The file's suite is named by its path in the repository.
        Assert.Contains(Flatten((TestSuite)result.Properties["Suite"].Value), suite => suite.Name == Path.Combine("tests", "Sample.Tests.ps1"));
        var cases = Flatten((TestSuite)result.Properties["Suite"].Value).SelectMany(suite => suite.TestCases ?? new List<TestCase>()).ToList();
        Assert.True(cases.Single(item => item.Name == "Sample.adds").Success);
        var failed = cases.Single(item => item.Name == "Sample.fails");
        Assert.False(failed.Success);
        Assert.Contains("Expected 3, but got 2.", failed.FailureMessage);

        using var check = server.App.Services.CreateScope();
        var stored = check.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TestRun>().Get(run.Id);
        Assert.Equal(("tests/Sample.Tests.ps1", 1), (stored.Path, stored.FailureCount));
        Assert.Equal(2, check.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TestCase>().Get().Count());
    }

    [Fact]
    public async Task ARunOfAPathWithoutTestsEndsFailedWithTheHostsError()
    {
        await using var server = await ApiServer.StartAsync(("tests/Sample.Tests.ps1", SampleTests));
        var (result, shell) = await InvokeTestAsync(server, "missing/Missing.Tests.ps1");
        using (shell)
            Assert.False(shell.HadErrors, string.Join(Environment.NewLine, shell.Streams.Error));

        var run = (TestRun)result.Properties["Run"].Value;
        Assert.True(run.Status == TestResultStatus.Failed, $"{run.Status}: {run.Total} tests, {run.Error}");
        Assert.Contains("Cannot find path", run.Error);
        Assert.Null(run.TestSuiteId);
    }

    [Fact]
    public async Task TheConsolesTestRunsAreRefusedWhileTheServerIsUnlicensed()
    {
        await using var server = await AdminServer.StartAsync();
        var admin = new AutomationService.AutomationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var refused = await Assert.ThrowsAsync<RpcException>(async () => await admin.StartTestingRunAsync(new StartTestingRequest { Path = "." }));
        Assert.Equal(StatusCode.FailedPrecondition, refused.StatusCode);
        using var scope = server.App.Services.CreateScope();
        Assert.Empty(scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TestRun>().Get());
    }

    private static IEnumerable<TestSuite> Flatten(TestSuite suite) =>
        new[] { suite }.Concat((suite.ChildSuites ?? new List<TestSuite>()).SelectMany(Flatten));
}
