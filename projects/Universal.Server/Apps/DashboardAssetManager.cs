using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using UniversalAutomation;

namespace Universal.Server.Apps;

/// <summary>
/// The app frameworks beside the server (Dashboard/Frameworks/&lt;name&gt;/&lt;version&gt;, with
/// their templates under templates/). This server ships one framework, the stand-in its hosts
/// load; it has no templates or themes unless such folders are put there.
/// </summary>
[Service(typeof(IDashboardAssetManager), ServiceLifetime.Singleton)]
public class DashboardAssetManager : IDashboardAssetManager
{
    public const string DefaultFramework = "UniversalDashboard";

    private static string FrameworksPath => Path.Combine(JobProcessManager.ServerPath, "Dashboard", "Frameworks");

    public void LoadAssets()
    {
    }

    public DashboardFramework GetFramework() => GetFramework(DefaultFramework);

    public DashboardFramework GetFramework(string name)
    {
        var folder = Path.Combine(FrameworksPath, name ?? DefaultFramework);
        var version = Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).OrderByDescending(m => m).FirstOrDefault() : null;
        var path = version == null ? folder : Path.Combine(folder, version);
        var templates = Path.Combine(path, "templates");
        return new DashboardFramework
        {
            Name = name ?? DefaultFramework,
            Version = version ?? string.Empty,
            Path = path,
            Latest = true,
            Templates = Directory.Exists(templates) ? Directory.GetDirectories(templates).Select(Path.GetFileName).ToList() : new List<string>()
        };
    }

    /// <summary>
    /// A theme file (themes/&lt;name&gt;.ps1 of the framework) returns its hashtable; no file, no theme.
    /// </summary>
    public System.Collections.Hashtable GetTheme(string name)
    {
        var file = Path.Combine(GetFramework().Path, "themes", name + ".ps1");
        if (!File.Exists(file))
            return null;

        using var powerShell = System.Management.Automation.PowerShell.Create();
        return powerShell.AddScript(File.ReadAllText(file)).Invoke<System.Collections.Hashtable>().FirstOrDefault();
    }
}
