/*
 * Decides which scripts and jobs a search request may read, and gathers up to one page of readable
 * jobs, newest first. GetReadableJobsAsync first collects the distinct script paths and custom job
 * read permissions from the database and keeps only those the requester is authorized for. It
 * builds a job filter from them, then pages backwards through jobs by Id and rechecks each
 * candidate with CanReadJob. It stops when the page is full, the scan limit is reached or no jobs
 * remain. Every check goes through the IPermissionHandler with the request's identity name and
 * permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using PowerShellUniversal.Services;
using UniversalAutomation.ViewModels;

#pragma warning disable SYSLIB1045

namespace PowerShellUniversal
{
    internal static class SearchPermissions
    {
        /// <summary>
        /// Sets both the number of jobs returned and the size of each database batch.
        /// </summary>
        private const int JobPageSize = 50;
        /// <summary>
        /// Caps the candidates examined across all batches, which is at most ten full batches of
        /// 50, so a sparse match set can end with fewer than 50 jobs.
        /// </summary>
        private const int MaxJobCandidatesToScan = 500;

        /// <summary>
        /// Requires the resource-level read permission, plus the script's own ReadPermission when
        /// it has one; a null ReadPermission skips the second check.
        /// </summary>
        public static bool CanReadScript(IPermissionHandler handler, SearchRequest request, Script script)
        {
            return handler.IsAuthorized(request.IdentityName, request.Permissions, script.Resource + "/read") &&
                   (script.ReadPermission == null || handler.IsAuthorized(request.IdentityName, request.Permissions, script.ReadPermission));
        }

        public static async Task<List<Job>> GetReadableJobsAsync(IDatabase database, IPermissionHandler handler, SearchRequest request, string search, CancellationToken cancellationToken = default)
        {
            // Null and empty paths are dropped so no permission string is built from an empty
            // path.
            var knownScriptPaths = (await database.All<Script>(scripts => Task.FromResult<IEnumerable<string>>(scripts
                .Where(script => script.FullPath != null && script.FullPath != string.Empty)
                .Select(script => script.FullPath)
                .Distinct()
                .ToArray())).ConfigureAwait(false))
                .ToArray();

            // Only the custom permissions the requester holds are kept, so the filter can test
            // membership instead of calling the handler for each job.
            var readableCustomPermissions = (await database.All<Job>(query => Task.FromResult<IEnumerable<string>>(query
                .Where(job => job.ReadPermission != null && job.ReadPermission != string.Empty)
                .Select(job => job.ReadPermission)
                .Distinct()
                .ToArray())).ConfigureAwait(false))
                .Where(permission => handler.IsAuthorized(request.IdentityName, request.Permissions, permission))
                .ToList();

            var readableScriptPaths = knownScriptPaths
                .Where(scriptPath => IsScriptJobReadAuthorized(handler, request, scriptPath))
                .ToList();

            // When this is granted, the filter admits every job that matches the search, whatever
            // its own permissions.
            var canReadAllScripts = handler.IsAuthorized(request.IdentityName, request.Permissions, "automation.scripts/read");

            // A null search matches every path; otherwise the script path is upper-cased before
            // the substring test, so only upper-case search text can match letters in the path.
            Expression<Func<Job, bool>> jobFilter = job =>
                (search == null || job.ScriptFullPath.ToUpper().Contains(search)) &&
                (
                    canReadAllScripts ||
                    (job.ReadPermission != null && job.ReadPermission != string.Empty && readableCustomPermissions.Contains(job.ReadPermission)) ||
                    ((job.ReadPermission == null || job.ReadPermission == string.Empty) && readableScriptPaths.Contains(job.ScriptFullPath))
                );

            var jobs = new List<Job>();
            // Cursor that is null for the first batch and then holds the smallest Id seen, so each
            // batch continues below the previous one.
            long? beforeId = null;
            var scanned = 0;

            while (jobs.Count < JobPageSize && scanned < MaxJobCandidatesToScan)
            {
                var candidates = await database.All<Job>(query => query
                    .OrderByDescending(job => job.Id)
                    .Where(job => !beforeId.HasValue || job.Id < beforeId.Value)
                    .Where(jobFilter)
                    .Take(JobPageSize));

                if (candidates.Count == 0)
                {
                    break;
                }

                // Stops once the page fills, so later candidates are neither counted nor added.
                for (var i = 0; i < candidates.Count && jobs.Count < JobPageSize; i++)
                {
                    var candidate = candidates[i];
                    scanned++;

                    // Rechecks each candidate in memory, using case-insensitive path matching and
                    // the jobs/read permission, which the database filter does not use.
                    if (CanReadJob(handler, request, candidate, readableScriptPaths))
                    {
                        jobs.Add(candidate);
                    }
                }

                // Candidates are sorted by descending Id, so the last has the lowest Id; for
                // example, a batch with Ids 900 to 851 sets beforeId to 851, and the next batch
                // starts at 850 or below.
                beforeId = candidates[candidates.Count - 1].Id;
                await Task.Yield();
            }

            return jobs;
        }

        private static bool CanReadJob(IPermissionHandler handler, SearchRequest request, Job job, IReadOnlyCollection<string> scriptPaths)
        {
            var canReadAllScripts = handler.IsAuthorized(request.IdentityName, request.Permissions, "automation.jobs/read");
            // A job without a script path is readable only with jobs/read.
            if (string.IsNullOrWhiteSpace(job.ScriptFullPath))
            {
                return canReadAllScripts;
            }

            // Path matching ignores case here. A job with no read permission of its own and a script
            // path missing from the readable list is not returned unless jobs/read is granted.
            if (!canReadAllScripts && string.IsNullOrWhiteSpace(job.ReadPermission) &&
                !scriptPaths.Contains(job.ScriptFullPath, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            if (canReadAllScripts)
            {
                return true;
            }

            // A job's own read permission replaces the script-based check entirely.
            if (!string.IsNullOrWhiteSpace(job.ReadPermission))
            {
                return handler.IsAuthorized(request.IdentityName, request.Permissions, job.ReadPermission);
            }

            return IsScriptJobReadAuthorized(handler, request, job.ScriptFullPath);
        }

        private static bool IsScriptJobReadAuthorized(IPermissionHandler handler, SearchRequest request, string scriptPath)
        {
            // The job-specific permission for the path is tried first, and the script read
            // permission for the same path is the fallback.
            if (!handler.IsAuthorized(request.IdentityName, request.Permissions, $"automation.jobs.{scriptPath}/read"))
            {
                return handler.IsAuthorized(request.IdentityName, request.Permissions, $"automation.scripts.{scriptPath}/read");
            }

            return true;
        }

        private static string Normalize(string value) => value.ToUpperInvariant();
    }
}
