/*
 * Builds a dashboard component from the Name, Version and Path parameters and writes it to the
 * pipeline. Unless Configuration is set, it first sends the component through
 * Client.AddDashboardComponent and writes the returned object instead.
 */
using PowerShellUniversal;
using System;
using System.Management.Automation;

namespace UniversalAutomation;

[Cmdlet(VerbsCommon.New, "PSUDashboardComponent")]
public class AddDashboardComponentCommand : RemoteCommand
{
    [Parameter(Mandatory=true)]
    public string Name { get; set; }
    [Parameter(Mandatory = true)]
    public string Version { get; set; }
    [Parameter(Mandatory = true)]
    public string Path { get; set; }

    protected override void BeginProcessing()
    {
        // Turns a relative or drive-qualified PowerShell path into a provider path without
        // requiring the target to exist.
        Path = GetUnresolvedProviderPathFromPSPath(Path);

        var newDashboardComponent = new DashboardComponent()
        {
            Path = Path,
            Name = Name,
            Version = Version
        };

        if (!Configuration)
        {
            newDashboardComponent = Client.AddDashboardComponent(newDashboardComponent).ToResult();
        }
        
        WriteObject(newDashboardComponent);
    }
}
