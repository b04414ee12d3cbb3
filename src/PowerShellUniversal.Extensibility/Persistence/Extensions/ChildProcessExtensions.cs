/*
 * Removes a child process record and the rows that belong to it through the IDatabase table
 * abstraction.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Management.Automation;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions {
    public static class ChildProcessExtensions {
        /// <summary>
        /// A null process does nothing. Runspace and assembly rows are matched on ProcessId, while
        /// the process row itself is matched on its Id; dependent rows are deleted first, and each
        /// delete is awaited before the next query starts.
        /// </summary>
        public static async Task DeleteProcessAsync(this IDatabase database, ChildProcess childProcess)
        {
            if (childProcess == null) {
                return;
            }
            // Delete Child Runspaces
            var runspaceTable = database.GetTable<ChildRunspace>();
            var runspaces = await runspaceTable.WhereAsync(m => m.ProcessId == childProcess.ProcessId);
            await runspaceTable.DeleteRangeAsync(runspaces.ToList());

            // Delete Child Process Assemblies
            var childProcessAssemblyTable = database.GetTable<ChildProcessAssembly>();
            var assemblies = await childProcessAssemblyTable.WhereAsync(m => m.ProcessId == childProcess.ProcessId);
            await childProcessAssemblyTable.DeleteRangeAsync(assemblies.ToList());

            // Delete Child Process
            var childProcessTable = database.GetTable<ChildProcess>();
            var processes = await childProcessTable.WhereAsync(m => m.Id == childProcess.Id);
            await childProcessTable.DeleteRangeAsync(processes.ToList());
        }
    }
}
