/*
 * Finds the execution environment whose Name is "integrated" through the table's
 * FirstOrDefaultAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
    public static class EnvironmentTableExtensions
    {
        public static async Task<ExecutionEnvironment> GetIntegratedAsync(this ITable<ExecutionEnvironment> table)
        {
            return await table.FirstOrDefaultAsync(m => m.Name == "integrated");
        }
    }
}
