using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal
{
    /// <summary>
    /// Lists the runspaces of this process, as the child process reports them to the server.
    /// </summary>
    public static class RunspaceTools
    {
        public static List<ChildRunspace> GetRunspaces()
        {
            var processId = Environment.ProcessId;
            using var powerShell = PowerShell.Create(RunspaceMode.NewRunspace);
            var own = powerShell.Runspace.InstanceId;
            powerShell.AddCommand("Get-Runspace");

            return powerShell.Invoke<Runspace>()
                .Where(r => r.InstanceId != own)
                .Select(r => new ChildRunspace
                {
                    RunspaceId = r.Id,
                    Name = r.Name,
                    Availability = r.RunspaceAvailability.ToString(),
                    State = r.RunspaceStateInfo.State.ToString(),
                    ProcessId = processId
                })
                .ToList();
        }
    }
}
