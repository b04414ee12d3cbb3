/*
 * Provides a minimal PowerShell host for plugin runspaces that reports the host version and the
 * current cultures. UI is null, and nested prompts, application notifications and exit requests
 * all throw NotImplementedException, so code run under it must not rely on those host features.
 */
using System.Globalization;
using System.Management.Automation.Host;

namespace PowerShellUniversal;

public class PluginHost : PSHost
{
    /// <summary>
    /// Carries the plugin's load context, which GetHost&lt;T&gt; can read back from a runspace.
    /// </summary>
    public PluginLoadContext PluginLoadContext { get; set; }
    public override string Name => "PluginHost";
    public override Version Version => PowerShellUniversalHostVersion.Current;
    /// <summary>
    /// Set once per host instance and fixed for its lifetime.
    /// </summary>
    public override Guid InstanceId { get; } = Guid.NewGuid();
    public override PSHostUserInterface UI => null;
    public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
    public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
    public override void EnterNestedPrompt()
    {
        throw new NotImplementedException();
    }

    public override void ExitNestedPrompt()
    {
        throw new NotImplementedException();
    }

    public override void NotifyBeginApplication()
    {
        throw new NotImplementedException();
    }

    public override void NotifyEndApplication()
    {
        throw new NotImplementedException();
    }

    public override void SetShouldExit(
        int exitCode)
    {
        throw new NotImplementedException();
    }
}
