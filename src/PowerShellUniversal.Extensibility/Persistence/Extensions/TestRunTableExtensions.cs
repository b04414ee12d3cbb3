/*
 * Builds a per-path test activity summary: run count, latest run and success rate. One grouped
 * query gathers statistics per path, a second loads the latest runs by id, and the two are joined
 * into a dictionary keyed by path; requested paths with no runs are simply absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal.Models.Testing;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
    public static class TestRunTableExtensions
    {
        public static async Task<Dictionary<string, TestActivitySummary>> GetTestActivitySummariesAsync(this ITable<TestRun> table, IReadOnlyCollection<string> testPaths, DateTime successRateCutoff)
        {
            // An empty path list returns an empty dictionary without touching the table.
            if(testPaths.Count == 0)
            {
                return new Dictionary<string, TestActivitySummary>();
            }

            return await table.QuerySingleAsync(async runs =>
            {
                // Succeeded counts only finished runs with no failures or errors that ended at or
                // after the cutoff, while Total counts every run regardless of date.
                var stats = await runs
                    .Where(x => testPaths.Contains(x.Path!))
                    .GroupBy(x => x.Path!)
                    .Select(x => new
                    {
                        Path = x.Key,
                        LastRunId = x.Max(r => r.Id),
                        Total = x.Count(),
                        Succeeded = x.Count(r => r.Status == TestResultStatus.Finished && r.FailureCount == 0 && r.ErrorCount == 0 && r.EndTime >= successRateCutoff)
                    })
                    .ToListAsync();

                var lastRunIds = stats.Select(x => x.LastRunId).ToArray();
                var lastRuns = await runs.Where(x => lastRunIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id);

                return stats.ToDictionary(x => x.Path, stat => new TestActivitySummary
                {
                    LastRun = lastRuns.GetValueOrDefault(stat.LastRunId),
                    RunCount = stat.Total,
                    SuccessRate = stat.Total > 0 ? stat.Succeeded * 100.0 / stat.Total : null
                });
            });
        }
    }
}
