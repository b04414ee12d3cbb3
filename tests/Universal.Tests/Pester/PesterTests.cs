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

    [Fact]
    public async Task ATestFileInTheRepositoryIsFoundAndInvokePSUTestIsRefusedWhileTheServerIsUnlicensed()
    {
        await using var server = await ApiServer.StartAsync(("tests/Sample.Tests.ps1", SampleTests));
        using (var scope = server.App.Services.CreateScope())
            Assert.Contains(scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TestFile>().Get(), file => file.Path == Path.Combine("tests", "Sample.Tests.ps1"));

        using var shell = PowerShell.Create(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));
        shell.Runspace.Open();
        shell.AddCommand("Import-Module").AddParameter("Name", typeof(PowerShellUniversal.GrpcCommand).Assembly.Location).Invoke();
        shell.Commands.Clear();
        shell.AddScript("param($Url, $Token) Invoke-PSUTest -Path tests/Sample.Tests.ps1 -Wait -ComputerName $Url -AppToken $Token")
            .AddParameter("Url", server.Client.BaseAddress!.ToString().TrimEnd('/'))
            .AddParameter("Token", server.GrantToken("tester", "Administrator"));
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Task.Run(() => { shell.Invoke(); if (shell.HadErrors) throw shell.Streams.Error[0].Exception; }));
        Assert.Contains("LicenseRequired", error.ToString());
        using var check = server.App.Services.CreateScope();
        Assert.Empty(check.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TestRun>().Get());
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
}
