/*
 * Stop-UAServer cmdlet that stops a server given as a Process, the current UAServer instance, or
 * both, and throws when neither exists.
 */
using System.Diagnostics;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
  [Cmdlet(VerbsLifecycle.Stop, "UAServer"), Alias("Stop-PSUServer")]
  public class StopServerCommand : RemoteCommand
  {
    [Parameter(Position = 0)]
    public Process Server { get; set; }
    [Parameter]
    public SwitchParameter Force { get; set; }

    protected override void ProcessRecord()
    {
      if (UAServer.Instance == null && Server == null)
        throw new System.Exception("Server is not running");

      if (Server != null)
        new UAServer(Server).Stop(Force);

      if (UAServer.Instance != null)
      {
        // Force stops the instance directly and clears it; otherwise the stop is requested through
        // RestService.
        if (Force)
        {
          UAServer.Instance.Stop(Force);
          UAServer.Instance = null;
        }
        else
        {
          RestService.StopServer();
        }
      }
    }
  }
}
