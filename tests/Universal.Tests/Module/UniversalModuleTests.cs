using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using Xunit;

namespace Universal.Tests.Module
{
    public class UniversalModuleTests
    {
        private static readonly Assembly ModuleAssembly = typeof(UniversalAutomation.ConnectServerCommand).Assembly;

        private static PowerShell CreateShell()
        {
            var shell = PowerShell.Create(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));
            shell.Runspace.Open();
            return shell;
        }

        [Fact]
        public void ManifestExportsEveryCmdletAndAlias()
        {
            using var shell = CreateShell();
            var manifest = Path.Combine(Path.GetDirectoryName(ModuleAssembly.Location), "Universal.psd1");
            var module = shell.AddCommand("Import-Module").AddParameter("Name", manifest).AddParameter("PassThru").Invoke<PSModuleInfo>().Single();

            var types = ModuleAssembly.GetTypes().Where(t => t.GetCustomAttribute<CmdletAttribute>() != null).ToList();
            var cmdlets = types.Select(t => t.GetCustomAttribute<CmdletAttribute>()).Select(a => $"{a.VerbName}-{a.NounName}");
            var aliases = types.SelectMany(t => t.GetCustomAttribute<AliasAttribute>()?.AliasNames ?? Array.Empty<string>());

            Assert.Equal("Universal", module.Name);
            Assert.Equal(cmdlets.OrderBy(n => n), module.ExportedCmdlets.Keys.OrderBy(n => n));
            Assert.Equal(aliases.OrderBy(n => n), module.ExportedAliases.Keys.OrderBy(n => n));
        }

        [Fact]
        public void NewScriptInConfigurationModeReturnsTheModel()
        {
            using var shell = CreateShell();
            shell.AddCommand("Import-Module").AddParameter("Name", ModuleAssembly.Location).Invoke();
            shell.Commands.Clear();
            shell.Runspace.SessionStateProxy.SetVariable("PSUConfiguration", true);

            var script = shell.AddScript("New-PSUScript -Name a.ps1 -ScriptBlock { Get-Date } -Tag (New-PSUTag -Name nightly) -MaxHistory 5").Invoke().Single().BaseObject;

            var model = Assert.IsType<PowerShellUniversal.Script>(script);
            Assert.Equal("a.ps1", model.FullPath);
            Assert.Equal(" Get-Date ", model.Content);
            Assert.Equal(new[] { "nightly" }, model.Tag);
            Assert.Equal(5, model.MaxHistory);
        }
    }
}
