/*
 * Reads the JobRunId flag from the first settings row.
 */
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using System.Threading.Tasks;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
    public static class SettingsTableExtensions
    {
        public static Task<bool> GetJobRunIdAsync(this ITable<Settings> table)
        {
            return table.QuerySingleAsync(async m =>
            {
                // FirstAsync throws when the settings table is empty, so at least one row must
                // exist.
                var setting = await m.FirstAsync();
                return setting.JobRunId;
            });
        }
    }
}
