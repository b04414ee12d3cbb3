using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Universal.Tests.Apis;
using Xunit;

namespace Universal.Tests.Terminals;

public class TerminalTests
{
    [Fact]
    public async Task CommandTerminalKeepsStateBetweenCommands()
    {
        await using var server = await ApiServer.StartAsync((".universal/terminals.ps1", "New-PSUTerminal -Name 'Shell' -Environment 'Integrated'"));
        var token = server.GrantToken("operator", "Administrator");

        using var shell = PowerShell.Create(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));
        shell.Runspace.Open();
        shell.AddCommand("Import-Module").AddParameter("Name", typeof(PowerShellUniversal.GrpcCommand).Assembly.Location).Invoke();
        shell.Commands.Clear();
        shell.AddScript("""
            param($Url, $Token)
            $terminal = Get-PSUTerminal -ComputerName $Url -AppToken $Token | Where-Object Name -eq 'Shell'
            $instance = Start-PSUTerminalInstance -Terminal $terminal -ComputerName $Url -AppToken $Token
            Invoke-PSUTerminalCommand -TerminalInstance $instance -Command '$x = 1' -ComputerName $Url -AppToken $Token | Out-Null
            Invoke-PSUTerminalCommand -TerminalInstance $instance -Command '$x + 1' -ComputerName $Url -AppToken $Token
            Stop-PSUTerminalInstance -TerminalInstance $instance -ComputerName $Url -AppToken $Token
            """).AddParameter("Url", server.Client.BaseAddress!.ToString().TrimEnd('/')).AddParameter("Token", token);
        var output = await Task.Run(() => shell.Invoke());

        Assert.False(shell.HadErrors, string.Join(Environment.NewLine, shell.Streams.Error));
        Assert.Equal("2", output.Single().ToString().Trim());
    }
}
