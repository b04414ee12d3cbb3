using PowerShellUniversal;
using Xunit;

namespace Universal.Tests.Cli;

public class SettingsLookupTests
{
    [Fact]
    public void WithoutAppSettingsPsuReadsTheServersPerUserFileAndTheEnvironment()
    {
        using var psu = new Psu();
        using (var context = psu.Open())
        {
            context.Identity.Add(new Identity { Name = "root", RoleName = "Operator, Administrator" });
            context.SaveChanges();
        }

        // The per-user file (LocalApplicationData/PowerShellUniversal) names the plugin only; the
        // connection string comes from the environment, as the server reads it.
        var dataHome = Path.Combine(psu.Folder, "data-home");
        psu.WriteAppSettings(null, path: Path.Combine(dataHome, "PowerShellUniversal", "appsettings.json"));
        var environment = new Dictionary<string, string> { ["XDG_DATA_HOME"] = dataHome, ["Data__ConnectionString"] = psu.ConnectionString };

        var list = psu.Run(environment, "admin", "list");

        Assert.Equal(0, list.ExitCode);
        Assert.Equal("root", list.Output.Trim());
        Assert.Contains(Path.Combine(dataHome, "PowerShellUniversal", "appsettings.json"), list.Error);
        // Without a settings file or connection string there is nothing to open.
        Assert.NotEqual(0, psu.Run(new Dictionary<string, string> { ["XDG_DATA_HOME"] = Path.Combine(psu.Folder, "none") }, "admin", "list").ExitCode);
    }
}
