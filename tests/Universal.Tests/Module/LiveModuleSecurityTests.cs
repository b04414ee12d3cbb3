using System.Collections;
using PowerShellUniversal;
using Xunit;
using static Universal.Tests.Module.LiveModuleTests;

namespace Universal.Tests.Module;

/// <summary>
/// Variables and secrets, secret vaults and app tokens of the Universal module against the started
/// server.
/// </summary>
public class LiveModuleSecurityTests
{
    [Fact]
    public async Task AnObjectVariableReadsBackAsItsObjectAndASecretIsKeptInTheVault()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Assert.Equal("PSObject", Run(shell, "(New-PSUVariable -Name Settings -InputObject @{ Size = 3 }).Type").Single());
            Assert.Equal(3, Assert.IsType<Hashtable>(Run(shell, "Get-PSUVariable -Name Settings -ValueOnly").Single())["Size"]);

            Run(shell, "Get-PSUVariable -Name Settings | Set-PSUVariable -Description 'Sizes'");
            Assert.Equal("Sizes", Run(shell, "(Get-PSUVariable -Name Settings).Description").Single());

            var secret = Assert.IsType<Variable>(Run(shell, "New-PSUVariable -Name ApiKey -Value k3y -Vault Database").Single());
            Assert.True(secret.Secret);
            Assert.Null(secret.Value);
            Assert.Contains("ApiKey", Run(shell, "Import-PSUSecret | ForEach-Object Name"));

            // A credential secret reads back in a job as a credential from the Secret: drive.
            Run(shell, "New-PSUVariable -Name Login -Value (New-Object pscredential 'ann', (ConvertTo-SecureString 'pw' -AsPlainText -Force)) -Vault Database | Out-Null; New-PSUScript -Name login.ps1 -ScriptBlock { \"User: $(${Secret:Login}.UserName)\" } | Out-Null");
            Run(shell, "New-PSUSchedule -Script (Get-PSUScript -Name login.ps1) -OneTime (Get-Date).AddHours(1) -Name once | Out-Null; Invoke-PSUSchedule -Name once");
            Run(shell, "$job = $null; foreach ($i in 1..60) { $job = Get-PSUJob | Select-Object -First 1; if ($job) { break }; Start-Sleep 1 }; $job | Wait-PSUJob -Timeout 60 | Out-Null");
            Assert.Contains("User: ann", Run(shell, "Get-PSUJobOutput -Job $job"));
        }
    }

    [Fact]
    public async Task AVaultIsChangedAndRemovedByName()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            Run(shell, "New-PSUSecretVault -Name keys -VaultUri https://keys.example/ -Description old | Out-Null; Set-PSUSecretVault -Name keys -Description new | Out-Null");
            var vault = Assert.IsType<Vault>(Run(shell, "Get-PSUSecretVault -Name keys").Single());
            Assert.Equal("new", vault.Description);
            Assert.Equal("https://keys.example/", vault.VaultUri);

            Run(shell, "Remove-PSUSecretVault -Name keys");
            Assert.DoesNotContain("keys", Run(shell, "Get-PSUSecretVault | ForEach-Object Name"));
        }
    }

    [Fact]
    public async Task ATokenGrantedForTheCallerIsTestedAgainstItsRole()
    {
        var (server, shell) = await ConnectAsync();
        await using (server)
        using (shell)
        {
            var token = Assert.IsType<AppToken>(Run(shell, "Grant-PSUAppToken").Single());
            Assert.Equal("admin", token.Identity.Name);
            Run(shell, "Grant-PSUAppToken | Revoke-PSUAppToken");
            Assert.Equal(1, Run(shell, "@(Get-PSUAppToken | Where-Object Revoked).Count").Single());

            Run(shell, "New-PSUIdentity -Name ops -Role (Get-PSURole -Name Operator) | Out-Null; $ops = Grant-PSUAppToken -Identity (Get-PSUIdentity -Name ops) -Role Operator");
            Assert.Equal(new object[] { true, false }, Run(shell, "Test-PSUAppToken -Token $ops.Token -Identity ops -Role Operator; Test-PSUAppToken -Token $ops.Token -Identity ops -Role Reader"));
        }
    }
}
