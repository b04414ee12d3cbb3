using System.Diagnostics;
using ChatModelStandIn;
using PowerShellUniversal;
using Xunit;
using static Universal.Tests.Module.LiveModuleTests;

namespace Universal.Tests.Module;

/// <summary>
/// The platform cmdlet groups of the Universal module against the started server: terminals,
/// computer groups, published folders, notebooks, workflow edits, AI agents, tools and MCP servers.
/// </summary>
public class LiveModulePlatformTests
{
    [Fact]
    public async Task ATerminalsInstancesAreListedByItsIdAndStoppingOneEndsItsHost()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "$t = New-PSUTerminal -Name Shell -Environment 'PowerShell 7'; $i = $t | Start-PSUTerminalInstance");
            Assert.Equal("6", Run(shell, "($i | Invoke-PSUTerminalCommand -Command '2 * 3').Trim()").Single());

            var instance = Assert.IsType<TerminalInstance>(Run(shell, "Get-PSUTerminalInstance -Id $t.Id").Single());
            using var host = Process.GetProcessById(instance.ProcessId);
            Run(shell, "Get-PSUTerminalInstance -Id $t.Id | Stop-PSUTerminalInstance");

            Assert.True(host.WaitForExit(10000));
            Assert.Equal(TerminalStatus.Terminated, Run(shell, "(Get-PSUTerminalInstance -Id $t.Id).Status").Single());
        }
    }

    [Fact]
    public async Task APublishedFolderIsServedAsSoonAsItIsCreated()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            var folder = Directory.CreateDirectory(Path.Combine(server.Folder, "files")).FullName;
            await File.WriteAllTextAsync(Path.Combine(folder, "a.txt"), "from disk");
            shell.Runspace.SessionStateProxy.SetVariable("Files", folder);
            Run(shell, "New-PSUPublishedFolder -Name Files -RequestPath /files -Path $Files | Out-Null");

            Assert.Equal(new object[] { "/files" }, Run(shell, "Get-PSUPublishedFolder -Id (Get-PSUPublishedFolder).Id | ForEach-Object RequestPath"));
            using var http = new HttpClient();
            Assert.Equal("from disk", await http.GetStringAsync(server.App.Urls.Single() + "/files/a.txt"));
        }
    }

    [Fact]
    public async Task ComputerGroupsAndNotebooksAreCreatedChangedAndRemoved()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUComputerGroup -Name Web -Tags a | Set-PSUComputerGroup -Name Front -Tags b, c");
            Assert.Equal(new object[] { "b", "c" }, Run(shell, "(Get-PSUComputerGroup | Where-Object Name -eq Front).Tags"));
            Run(shell, "Get-PSUComputerGroup | Remove-PSUComputerGroup -Confirm:$false");
            Assert.Empty(Run(shell, "Get-PSUComputerGroup"));

            Run(shell, "New-PSUNotebook -Name Notes -Content '# Notes' -Identity admin | Out-Null");
            Assert.Equal("# Notes", Assert.IsType<Notebook>(Run(shell, "Get-PSUNotebook -Id (Get-PSUNotebook).Id").Single()).Content);
        }
    }

    [Fact]
    public async Task AWorkflowIsRenamedAndRemoved()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "$w = New-PSUWorkflow -Name Flow -WorkflowParameters (New-PSUWorkflowParameter -Name Who -DefaultValue Ann)");
            Assert.Equal("Night", Run(shell, "(Set-PSUWorkflow -Workflow $w -Name Night).Name").Single());
            Assert.Equal(new object[] { "Who" }, Run(shell, "(Set-PSUWorkflow -Id $w.Id -Description d).WorkflowParameters | ForEach-Object Name"));

            Run(shell, "Remove-PSUWorkflow -Id $w.Id -Confirm:$false");
            Assert.Throws<InvalidOperationException>(() => Run(shell, "Invoke-PSUWorkflow -Name Night"));
        }
    }

    [Fact]
    public async Task AnAgentWithAToolAndAnMcpServerAreManagedAndTheAgentAnswers()
    {
        await using var model = await ChatModel.StartAsync("http://127.0.0.1:0");
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            shell.Runspace.SessionStateProxy.SetVariable("Model", model.Address + "/v1");
            Run(shell, "New-PSUScript -Name greet.ps1 -ScriptBlock { param($Name) \"Hello $Name\" } | Out-Null; New-PSUAiTool -Name Greet -ScriptFullPath greet.ps1 | Set-PSUAiTool -Description 'Greets'");
            Run(shell, "$key = New-PSUVariable -Name ModelKey -Value local-key -Vault Database; $a = New-PSUAiAgent -Name Echo -Provider Custom -Endpoint $Model -Model local -ApiKey $key -Tool Greet; Set-PSUAiAgent -AiAgent $a -Instructions 'Repeat'");
            Run(shell, "New-PSUMcpServer -Name Tools -Url tools -Tool Greet | Set-PSUMcpServer -Description 'Our tools'");

            Assert.Equal("Greets", Run(shell, "(Get-PSUAiTool -Name greet).Description").Single());
            Assert.Equal("Repeat", Run(shell, "(Get-PSUAiAgent -Id $a.Id).Instructions").Single());
            Assert.Equal("Our tools", Run(shell, "(Get-PSUMcpServer -Url TOOLS).Description").Single());

            Run(shell, "Invoke-PSUAiAgent -AiAgent $a -Prompt 'ping' -Wait -WaitTimeout 60 | Out-Null");
            Assert.Contains("ping", Run(shell, "Get-PSUJobOutput -Job (Get-PSUJob)"));

            Run(shell, "Get-PSUMcpServer | Remove-PSUMcpServer; Get-PSUAiAgent | Remove-PSUAiAgent -Confirm:$false; Get-PSUAiTool | Remove-PSUAiTool");
            Assert.Empty(Run(shell, "Get-PSUMcpServer; Get-PSUAiAgent; Get-PSUAiTool"));
        }
    }
}
