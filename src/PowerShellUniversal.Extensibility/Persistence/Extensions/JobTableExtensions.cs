/*
 * Runs read-only queries over job and job-output tables, each built as a LINQ delegate handed to
 * the table's QuerySingleAsync (or QueryResultAsync or CountAsync), which supplies the IQueryable.
 * Many queries call IgnoreAutoIncludes so only the row or projected column asked for is loaded.
 * The methods answer running-state checks, lookups by id, run id or app token, last-run lookups
 * ordered by EndTime, per-script success and count metrics, and choosing finished jobs for
 * retention cleanup. No state is kept between calls; each method builds its own query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using PowerShellUniversal;
using PowerShellUniversal.Models.Automation;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
	public static class JobTableExtensions
	{
		#region job queries
		public static Task<bool> IsJobRunningScheduleAsync(this ITable<Job> table, long scheduleId)
		{
			return table.QuerySingleAsync(async m =>
			{
				return await AnyAsync(m, x => x.Status == JobStatus.Running && x.ScheduleId == scheduleId);
			});
		}

		/// <summary>
		/// EF Core async operators throw when the source's provider is not an IAsyncQueryProvider,
		/// such as a plain in-memory list, so this falls back to synchronous Any wrapped in a
		/// completed task.
		/// </summary>
		private static Task<bool> AnyAsync(IQueryable<Job> jobs, Expression<Func<Job, bool>> predicate)
		{
			return jobs.Provider is IAsyncQueryProvider ? jobs.AnyAsync(predicate) : Task.FromResult(jobs.Any(predicate));
		}

		public static async Task<JobOutput?> GetFirstJobOutputTypeAsync(this ITable<JobOutput> table, long jobId, JobOutputType type)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				var output = await m.FirstOrDefaultAsync(x => x.Job.Id == jobId && x.Type == type);

				return output;
			});

			return r;
		}

		public static async Task<bool> IsAnyChildJobRunningAsync(this ITable<Job> table, long jobId)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				// A child counts as running when its EndTime is still DateTime.MaxValue, which is
				// used here as the not-yet-ended marker; Status is not checked.
				var isRunning = await m.Where(x => x.ParentJobId == jobId).AnyAsync(x => x.EndTime == DateTime.MaxValue);

				return isRunning;
			});

			return r;
		}

		public static async Task<IEnumerable<JobStatus>> GetChildJobStatusesAsync(this ITable<Job> table, long jobId)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				var statuses = await m.Where(x => x.ParentJobId == jobId).Select(x => x.Status).ToListAsync();

				return statuses;
			});

			return r;
		}

		public static async Task<IEnumerable<JobOutput>> GetJobErrorsAsync(this ITable<JobOutput> table, long jobId)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				var output = await m.Where(x => x.Job.Id == jobId && x.Type == JobOutputType.Error).OrderByDescending(x => x.Timestamp).ToListAsync();

				return output;
			});

			return r;
		}

		public static async Task<IEnumerable<JobParameter>> GetJobParameters(this ITable<Job> table, long jobId)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				// Auto-includes are switched off, so Parameters is loaded only through the
				// explicit Include; a missing job yields null rather than an empty list.
				var job = await m.IgnoreAutoIncludes().Where(x => x.Id == jobId).Include(x => x.Parameters).FirstOrDefaultAsync();

				return job?.Parameters;
			});

			return r;
		}

		public static async Task<Job?> GetParentJobAsync(this ITable<Job> table, long jobId)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				// Yields null both when the job does not exist and when it has no parent.
				var job = await m.IgnoreAutoIncludes().Where(x => x.Id == jobId).Select(x => x.ParentJob).FirstOrDefaultAsync();

				return job;
			});

			return r;
		}

		public static async Task<Identity?> GetParentJobIdentityAsync(this ITable<Job> table, long jobId)
		{
			var identity = await table.QuerySingleAsync(async m =>
			{
				// Projects the parent's Identity directly so it is loaded by the query itself.
				var parentIdentity = await m.IgnoreAutoIncludes().Where(x => x.Id == jobId).Select(x => x.ParentJob!.Identity).FirstOrDefaultAsync();

				return parentIdentity;
			});

			return identity;
		}

		public static async Task<Identity?> GetJobIdentityAsync(this ITable<Job> table, long jobId)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				var job = await m.IgnoreAutoIncludes().Where(x => x.Id == jobId).Select(x => x.Identity).FirstOrDefaultAsync();

				return job;
			});

			return r;
		}

		public static async Task<Job?> GetMinimalJobAsync(this ITable<Job> table, long jobId)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				var job = await m.IgnoreAutoIncludes().Where(x => x.Id == jobId).FirstOrDefaultAsync();

				return job;
			});

			return r;
		}

		public static async Task<Job?> GetMinimalJobAsync(this ITable<Job> table, Guid runId)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				var job = await m.IgnoreAutoIncludes().Where(x => x.RunId == runId).FirstOrDefaultAsync();

				return job;
			});

			return r;
		}

		public static async Task<IEnumerable<Job>?> GetMinimalJobAsync(this ITable<Job> table, AppToken appToken)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				// Returns an empty array, not null, when no job carries this token.
				var jobs = await m.IgnoreAutoIncludes().Where(x => x.AppToken == appToken).ToArrayAsync();

				return jobs;
			});

			return r;
		}

		/// <summary>
		/// Passing a null source means no source filter is applied.
		/// </summary>
		public static Task<Job?> GetLastRunForScriptAsync(this ITable<Job> table, Script script) => GetLastRunForScriptAsync(table, script, source: null);

		public static async Task<Job?> GetLastRunForScriptAsync(this ITable<Job> table, Script script, JobSource? source)
		{
			var job = await table.QuerySingleAsync(async m =>
			{
				var query = m.IgnoreAutoIncludes().Where(x => x.ScriptFullPath == script.FullPath);

				if (source.HasValue)
					query = query.Where(x => x.Source == source.Value);

				// Newest EndTime wins. A job whose EndTime is DateTime.MaxValue, the unfinished
				// marker used above, sorts ahead of every finished job.
				var job = await query.OrderByDescending(m => m.EndTime).FirstOrDefaultAsync();

				return job;
			});

			return job;
		}

		public static async Task<Job?> GetLastRunForScheduleAsync(this ITable<Job> table, Schedule schedule)
		{
			var job = await table.QuerySingleAsync(async m =>
			{
				// Jobs are matched to the schedule by its Name, not by an id.
				var job = await m.IgnoreAutoIncludes().Where(x => x.Schedule == schedule.Name).OrderByDescending(m => m.EndTime).FirstOrDefaultAsync();

				return job;
			});

			return job;
		}

		public static Task<Job?> GetLastRunForScriptAsync(this ITable<Job> table, Script script, Identity identity) => GetLastRunForScriptAsync(table, script, identity, null);

		public static async Task<Job?> GetLastRunForScriptAsync(this ITable<Job> table, Script script, Identity identity, JobSource? source)
		{
			var job = await table.QuerySingleAsync(async m =>
			{
				var query = m.IgnoreAutoIncludes().Where(x => x.ScriptFullPath == script.FullPath && x.Identity == identity);

				if (source.HasValue)
					query = query.Where(x => x.Source == source.Value);

				var job = await query.OrderByDescending(m => m.EndTime).FirstOrDefaultAsync();

				return job;
			});

			return job;
		}

		public static async Task<JobStatus> GetJobStatusAsync(this ITable<Job> table, Job job)
		{
			var result = await table.QueryResultAsync(async m =>
			{
				// A missing job gives default(JobStatus) from FirstOrDefaultAsync. Items always
				// holds exactly one element, so First below cannot throw.
				var status = await m.Where(x => x.Id == job.Id).Select(x => x.Status).FirstOrDefaultAsync();

				return new QueryResult<JobStatus>
				{
					Items = new[] { status },
					TotalCount = 1
				};
			});

			return result.Items.First();
		}

		public static async Task<Dictionary<string, ScriptActivitySummary>> GetScriptActivitySummariesAsync(
			this ITable<Job> table,
			IReadOnlyCollection<string> scriptPaths,
			DateTime successRateCutoff,
			Expression<Func<Job, bool>>? filter = null)
		{
			// Returns at once for an empty path list, so no query runs.
			if (scriptPaths.Count == 0)
			{
				return new Dictionary<string, ScriptActivitySummary>();
			}

			var result = await table.QuerySingleAsync(async m =>
			{
				// The optional filter is applied to baseQuery, which is reused for both the
				// grouped counts and the last-job lookup below.
				var baseQuery = m.IgnoreAutoIncludes();
				if (filter != null)
				{
					baseQuery = baseQuery.Where(filter);
				}

				// The job with the highest Id per path is taken as its last job. Total counts only
				// jobs that ended at or after the cutoff in one of six finished statuses, and
				// Succeeded counts Completed or Warning among those. For example, 8 such jobs with
				// 6 succeeded give a SuccessRate of 75.0, and JobCount is 8, not the path's total
				// job count.
				var groupedRows = await baseQuery
					.Where(x => x.ScriptFullPath != null && scriptPaths.Contains(x.ScriptFullPath!))
					.GroupBy(x => x.ScriptFullPath!)
					.Select(g => new
					{
						Path = g.Key,
						LastJobId = g.Max(x => x.Id),
						Total = g.Count(x =>
							x.EndTime >= successRateCutoff
							&& (x.Status == JobStatus.Completed || x.Status == JobStatus.Warning || x.Status == JobStatus.Canceled || x.Status == JobStatus.Suspended || x.Status == JobStatus.Failed || x.Status == JobStatus.Error)),
						Succeeded = g.Count(x =>
							x.EndTime >= successRateCutoff
							&& (x.Status == JobStatus.Completed || x.Status == JobStatus.Warning)),
					})
					.ToListAsync();

				var lastJobIds = groupedRows.Select(x => x.LastJobId).ToList();
				// A second round trip loads the full last-job rows by id. GetValueOrDefault leaves
				// LastJob null if a row is not found.
				var lastJobs = await baseQuery.Where(x => lastJobIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id);

				return groupedRows.ToDictionary(
					x => x.Path,
					x => new ScriptActivitySummary
					{
						LastJob = lastJobs.GetValueOrDefault(x.LastJobId),
						JobCount = x.Total,
						SuccessRate = x.Total > 0 ? x.Succeeded * 100.0 / x.Total : null,
					});
			});

			return result;
		}

		public static async Task<ScriptSuccessMetrics?> GetScriptSuccessMetricsAsync(this ITable<Job> table, Script script)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				// Only finished jobs with environment, identity name and computer set are
				// measured; EndTime above MinValue and below MaxValue excludes jobs that never ended.
				var query = m.Where(x => x.ScriptFullPath == script.FullPath && x.Environment != null && x.Identity.Name != null && x.ComputerName != null && x.EndTime > DateTime.MinValue && x.EndTime < DateTime.MaxValue);

				// Counting first lets the method return null before Average runs, because Average
				// throws on an empty list.
				var totalCount = await query.CountAsync();

				if (totalCount == 0)
					return null;

				// Each duration is EndTime minus StartTime in milliseconds. For example, runs of
				// 1000 and 3000 ms average to 2 seconds.
				var execDiffs = await query.Select(x => (x.EndTime - x.StartTime).TotalMilliseconds).ToListAsync();

				var totalSuccess = await query.CountAsync(x => x.Status == JobStatus.Completed || x.Status == JobStatus.Warning);

				var results = new ScriptSuccessMetrics
				{
					AverageExecutionTime = TimeSpan.FromMilliseconds(execDiffs.Average()),
					SuccessRate = ((double)totalSuccess / (double)totalCount) * 100,
				};

				return results;
			});

			return r;
		}

		public static async Task<ScriptCountMetrics?> GetScriptCountMetricsAsync(this ITable<Job> table, Script script)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				// Unlike the success metrics, there is no EndTime < MaxValue bound here, so jobs
				// still carrying the MaxValue end time are counted too.
				var query = m.Where(x => x.ScriptFullPath == script.FullPath && x.Environment != null && x.Identity.Name != null && x.ComputerName != null && x.EndTime > DateTime.MinValue);

				var results = new ScriptCountMetrics
				{
					EnvironmentCounts = await query.GroupBy(x => x.Environment ?? "None").ToDictionaryAsync(x => x.Key, x => x.Count()),
					IdentityCounts = await query.GroupBy(x => x.Identity.Name ?? "None").ToDictionaryAsync(x => x.Key, x => x.Count()),
					ComputerCounts = await query.GroupBy(x => x.ComputerName ?? "None").ToDictionaryAsync(x => x.Key, x => x.Count()),
				};

				// Null signals that no matching jobs exist, in place of three empty dictionaries.
				if (!results.EnvironmentCounts.Any() && !results.IdentityCounts.Any() && !results.ComputerCounts.Any())
					return null;

				return results;
			});

			return r;
		}

		public static async Task<int> GetCurrentJobCountAsync(this ITable<Job> table, string computerName)
		{
			// Active jobs on the computer are those Running, Queued or Canceling.
			var count = await table.CountAsync(x => x.ComputerName == computerName && (x.Status == JobStatus.Running || x.Status == JobStatus.Queued || x.Status == JobStatus.Canceling));

			return count;
		}

		public static async Task<IEnumerable<Job>?> GetJobsToDeleteAsync(this ITable<Job> table, string scriptFullPath, int retainCount)
		{
			var r = await table.QuerySingleAsync(async m =>
			{
				// Finished jobs are sorted newest EndTime first. The retainCount newest are
				// skipped, and at most 100 of the rest are returned per call. For example, 250
				// finished jobs with retainCount 50 return the 51st through 150th newest.
				var query = await m.IgnoreAutoIncludes().Where(x => x.ScriptFullPath == scriptFullPath).Where(x => x.Status == JobStatus.Completed || x.Status == JobStatus.Failed || x.Status == JobStatus.Canceled || x.Status == JobStatus.Warning || x.Status == JobStatus.Error || x.Status == JobStatus.Suspended).OrderByDescending(x => x.EndTime).Skip(retainCount).Take(100).ToListAsync();

				return query;
			});

			return r;
		}
		#endregion
	}
}
