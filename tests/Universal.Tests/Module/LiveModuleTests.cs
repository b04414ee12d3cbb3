using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using PowerShellUniversal;
using Universal.Tests.Admin;
using Xunit;

namespace Universal.Tests.Module
{
    /// <summary>
    /// The Universal module in a PowerShell runspace against the started server: Connect-PSUServer
    /// with an app token (kept in the runspace, so tests side by side do not share it), then each
    /// cmdlet group through the server's gRPC services.
    /// </summary>
    public class LiveModuleTests
    {
        internal static async Task<(AdminServer Server, PowerShell Shell)> ConnectAsync(string role = "Administrator")
        {
            var server = await AdminServer.StartAsync();
            var shell = PowerShell.Create(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));
            shell.Runspace.Open();
            shell.Runspace.SessionStateProxy.SetVariable("Url", server.App.Urls.Single());
            shell.Runspace.SessionStateProxy.SetVariable("Token", await server.GrantTokenAsync("admin", role));
            Run(shell, $"Import-Module '{typeof(UniversalAutomation.ConnectServerCommand).Assembly.Location}'; Connect-PSUServer -ComputerName $Url -AppToken $Token -Scope Runspace | Out-Null");
            return (server, shell);
        }

        internal static List<object> Run(PowerShell shell, string script)
        {
            shell.Commands.Clear();
            var output = shell.AddScript(script).Invoke().Select(m => m?.BaseObject).ToList();
            if (shell.HadErrors)
            {
                var error = shell.Streams.Error.First();
                shell.Streams.Error.Clear();
                throw new InvalidOperationException(error.ToString(), error.Exception);
            }

            return output;
        }

        [Fact]
        public async Task ConnectTestAndDisconnectAndAWrongTokenIsRefused()
        {
            var (server, shell) = await ConnectAsync();
            await using (server)
            using (shell)
            {
                Assert.Equal(true, Run(shell, "Test-PSUServerConnection").Single());
                Assert.IsType<UserInfo>(Run(shell, "Connect-PSUServer -ComputerName $Url -AppToken $Token -Scope Runspace").Single());
                Run(shell, "Disconnect-PSUServer");
                Assert.Equal(false, Run(shell, "Test-PSUServerConnection").Single());

                var refused = Assert.Throws<InvalidOperationException>(() => Run(shell, "Connect-PSUServer -ComputerName $Url -AppToken ($Token + 'x') -Scope Runspace"));
                Assert.Contains("401", refused.Message);

                var user = Assert.IsType<UserInfo>(Run(shell, "Connect-PSUServer -ComputerName $Url -AppToken $Token -Scope Runspace").Single());
                Assert.Equal("admin", user.Username);
                Assert.Contains("Administrator", user.Roles);
            }
        }

        [Fact]
        public async Task ScriptsAndTagsAreCreatedAndListedOnTheServer()
        {
            var (server, shell) = await ConnectAsync();
            await using (server)
            using (shell)
            {
                Run(shell, "New-PSUTag -Name nightly -Color red | Out-Null; New-PSUScript -Name hello.ps1 -ScriptBlock { 'Hello' } -Tag nightly | Out-Null");

                var script = Assert.IsType<Script>(Run(shell, "Get-PSUScript -Name hello.ps1").Single());
                Assert.Equal(new[] { "nightly" }, script.Tag);
                Assert.Contains("'Hello'", script.Content);
                Assert.Equal(new object[] { "nightly" }, Run(shell, "Get-PSUTag | ForEach-Object Name"));
            }
        }

        [Fact]
        public async Task RolesAndIdentitiesAreManagedAndAReaderIsRefused()
        {
            var (server, shell) = await ConnectAsync();
            await using (server)
            using (shell)
            {
                Run(shell, "New-PSURole -Name Auditors -Description 'Reads the logs' | Out-Null");
                Run(shell, "New-PSUIdentity -Name bob -Role (Get-PSURole -Name Auditors) | Out-Null");
                Run(shell, "Set-PSUIdentity -Identity (Get-PSUIdentity -Name bob) -Role (Get-PSURole -Name Operator)");
                Assert.Equal(new object[] { "Operator" }, Run(shell, "(Get-PSUIdentity -Name bob).Roles"));

                Run(shell, "Get-PSUIdentity -Name bob | Remove-PSUIdentity; Get-PSURole -Name Auditors | Remove-PSURole");
                Assert.DoesNotContain("bob", Run(shell, "Get-PSUIdentity | ForEach-Object Name"));
                Assert.DoesNotContain("Auditors", Run(shell, "Get-PSURole | ForEach-Object Name"));
            }

            var (readerServer, reader) = await ConnectAsync("Reader");
            await using (readerServer)
            using (reader)
            {
                var denied = Assert.Throws<InvalidOperationException>(() => Run(reader, "New-PSURole -Name Mine"));
                Assert.Contains("PermissionDenied", denied.Message);
            }
        }

        [Fact]
        public async Task AppTokensAreGrantedTestedAndRevoked()
        {
            var (server, shell) = await ConnectAsync();
            await using (server)
            using (shell)
            {
                var token = Assert.IsType<AppToken>(Run(shell, "Grant-PSUAppToken -IdentityName ci -Role Reader").Single());
                shell.Runspace.SessionStateProxy.SetVariable("CiToken", token.Token);
                Assert.Equal(true, Run(shell, "Test-PSUAppToken -Token $CiToken").Single());

                Run(shell, "Get-PSUAppToken | Where-Object { $_.Identity.Name -eq 'ci' } | Revoke-PSUAppToken");
                var refused = Assert.Throws<InvalidOperationException>(() => Run(shell, "Connect-PSUServer -ComputerName $Url -AppToken $CiToken -Scope Runspace"));
                Assert.Contains("401", refused.Message);
            }
        }

        [Fact]
        public async Task AMadeUpLicenceIsReportedInvalidAndRemoved()
        {
            var (server, shell) = await ConnectAsync();
            await using (server)
            using (shell)
            {
                var license = Assert.IsType<License>(Run(shell, "Set-PSULicense -Key 'abc.def.ghi'").Single());
                Assert.StartsWith("Invalid", license.Status);

                Run(shell, "Get-PSULicense | Remove-PSULicense");
                Assert.Empty(Run(shell, "Get-PSULicense"));
            }
        }

        [Fact]
        public async Task UserSessionsAreListedAndReadById()
        {
            var (server, shell) = await ConnectAsync();
            await using (server)
            using (shell)
            {
                var session = await server.App.Services.GetRequiredService<IDatabase>().GetTable<UserSession>().InsertAsync(new UserSession { UserName = "carol", Source = "Browser", ComputerName = "pc1", ConnectedTime = DateTime.UtcNow });

                Assert.Equal(new object[] { "carol" }, Run(shell, "Get-PSUUserSession -UserName carol | ForEach-Object UserName"));
                Assert.Equal("pc1", Assert.IsType<UserSession>(Run(shell, $"Get-PSUUserSession -Id {session.Id}").Single()).ComputerName);
            }
        }

        [Fact]
        public async Task AScheduleIsMadeForAScriptWithParametersOverTheServersRoutes()
        {
            var (server, shell) = await ConnectAsync();
            await using (server)
            using (shell)
            {
                Run(shell, "New-PSUScript -Name greet.ps1 -ScriptBlock { param($Who) \"Hi $Who\" } | Out-Null");
                var schedule = Assert.IsType<Schedule>(Run(shell, "New-PSUSchedule -Script (Get-PSUScript -Name greet.ps1) -Cron '0 * * * *' -Name greet -Who Ann").Single());

                Assert.Equal("0 * * * *", schedule.Cron);
                Assert.Equal(new object[] { "Who" }, Run(shell, "(Get-PSUSchedule -Name greet).Parameters | ForEach-Object Name"));
            }
        }
    }
}
