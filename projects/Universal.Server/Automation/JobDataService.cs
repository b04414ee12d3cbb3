using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using UniversalAutomation.ViewModels;

namespace PowerShellUniversal.Automation;

/// <summary>
/// The jobs as the job cmdlets (Get-PSUJob, Get-PSUJobOutput, Get-PSUJobPipelineOutput,
/// Wait-PSUJob, Get/Set-PSUJobFeedback...) and the admin console read them: a job is named by its
/// id or, when the id is 0, by its run id.
/// </summary>
[Service(typeof(IJobDataService), ServiceLifetime.Transient, true)]
public class JobDataService : IJobDataService
{
    private readonly IDatabase _database;

    public JobDataService(IDatabase database)
    {
        _database = database;
    }

    private ITable<Job> Jobs => _database.GetTable<Job>();

    private async Task<long> GetIdAsync(JobIdRequest request)
    {
        if (request.Id != 0)
            return request.Id;

        return (await Jobs.GetMinimalJobAsync(request.RunId))?.Id ?? 0;
    }

    [Permission("automation.jobs", "delete")]
    public async ValueTask RemovePipelineDataAsync(JobIdRequest job)
    {
        var id = await GetIdAsync(job);
        await _database.GetTable<JobPipelineOutput>().DeleteWhereAsync(m => m.JobId == id);
    }

    [Permission("automation.jobs", "read")]
    public async ValueTask<Response<JobPipelineOutput>> GetPipelineDataAsync(Job job)
    {
        return new Response<JobPipelineOutput>(await _database.GetTable<JobPipelineOutput>().FirstOrDefaultAsync(m => m.JobId == job.Id));
    }

    [Permission("automation.jobs", "read")]
    public async ValueTask<Response<Job>> GetJob(JobIdRequest jobId)
    {
        var id = await GetIdAsync(jobId);
        return new Response<Job>(id == 0 ? null : await Jobs.GetAsync(id));
    }

    [Permission("automation.jobs", "read")]
    public async ValueTask<Response<Job>> GetMinimalJobAsync(JobIdRequest jobId)
    {
        return new Response<Job>(jobId.Id != 0 ? await Jobs.GetMinimalJobAsync(jobId.Id) : await Jobs.GetMinimalJobAsync(jobId.RunId));
    }

    [Permission("automation.jobs", "read")]
    public ValueTask<Job> GetLastJob(string script)
    {
        return ValueTask.FromResult(Jobs.Where(m => m.ScriptFullPath == script).ToArray().MaxBy(m => m.Id));
    }

    [Permission("automation.jobs", "read")]
    public ValueTask<IEnumerable<Job>> GetJobsForSchedule(string scheduleName)
    {
        return ValueTask.FromResult<IEnumerable<Job>>(Jobs.Where(m => m.Schedule == scheduleName).ToArray().OrderByDescending(m => m.Id).ToArray());
    }

    [Permission("automation.jobs", "read")]
    public async ValueTask<Response<IEnumerable<JobFeedback>>> GetJobFeedback(JobIdRequest jobId)
    {
        var id = await GetIdAsync(jobId);
        return new Response<IEnumerable<JobFeedback>>(_database.GetTable<JobFeedback>().Where(m => m.Job.Id == id).ToArray().OrderBy(m => m.Id).ToArray());
    }

    /// <summary>
    /// One page of the jobs the view model's filters select, newest first unless it names an order;
    /// child, triggered, scheduled and archived jobs are left out unless it asks for them.
    /// </summary>
    [Permission("automation.jobs", "read")]
    public async ValueTask<JobPagedViewModel> GetJobs(JobPagedViewModel viewModel)
    {
        var result = await Jobs.QueryResultAsync<Job>(async query =>
        {
            // Untracked: a page holding a workflow job and its child jobs would otherwise link them
            // both ways (Children/ParentJob), a cycle the serializer never ends.
            query = query.IgnoreAutoIncludes().AsNoTracking();
            if (viewModel.Status != null)
                query = query.Where(m => m.Status == viewModel.Status);
            if (viewModel.Statuses?.Any() == true)
                query = query.Where(m => viewModel.Statuses.Contains(m.Status));
            if (!string.IsNullOrEmpty(viewModel.Identity))
                query = query.Where(m => m.Identity.Name == viewModel.Identity);
            if (!string.IsNullOrEmpty(viewModel.Script))
                query = query.Where(m => m.ScriptFullPath == viewModel.Script);
            if (viewModel.SelectedScripts?.Any() == true)
                query = query.Where(m => viewModel.SelectedScripts.Contains(m.ScriptFullPath));
            if (viewModel.ExcludedScripts?.Any() == true)
                query = query.Where(m => !viewModel.ExcludedScripts.Contains(m.ScriptFullPath));
            if (!string.IsNullOrEmpty(viewModel.ScheduleName))
                query = query.Where(m => m.Schedule == viewModel.ScheduleName);
            if (viewModel.ScheduleId != 0)
                query = query.Where(m => m.ScheduleId == viewModel.ScheduleId);
            if (!string.IsNullOrEmpty(viewModel.Environment))
                query = query.Where(m => m.Environment == viewModel.Environment);
            if (!string.IsNullOrEmpty(viewModel.Tag))
                query = query.Where(m => m.Tags.Contains(viewModel.Tag));
            if (!string.IsNullOrEmpty(viewModel.Search))
                query = query.Where(m => m.ScriptFullPath.Contains(viewModel.Search) || m.Notes.Contains(viewModel.Search));
            if (viewModel.Sources?.Any() == true)
                query = query.Where(m => viewModel.Sources.Contains(m.Source));
            if (viewModel.Today)
                query = query.Where(m => m.CreatedTime >= DateTime.UtcNow.Date);

            var parent = viewModel.Parent ?? (viewModel.ParentId != 0 ? viewModel.ParentId : null);
            if (parent != null)
                query = query.Where(m => m.ParentJobId == parent);
            else if (!viewModel.Child)
                query = query.Where(m => m.ParentJobId == null);
            if (!viewModel.Trigger)
                query = query.Where(m => !m.Triggered);
            if (!viewModel.Scheduled)
                query = query.Where(m => m.ScheduleId == 0);
            if (!viewModel.Archived)
                query = query.Where(m => !m.Archived);

            var orderBy = string.IsNullOrEmpty(viewModel.OrderBy) ? nameof(Job.Id) : viewModel.OrderBy;
            var ordered = viewModel.OrderDirection == OrderDirection.Ascending
                ? query.OrderBy(m => EF.Property<object>(m, orderBy))
                : query.OrderByDescending(m => EF.Property<object>(m, orderBy));

            var total = await query.CountAsync();
            var page = ordered.Skip(viewModel.Skip);
            if (viewModel.Take > 0)
                page = page.Take(viewModel.Take);
            return new QueryResult<Job> { Items = await page.ToListAsync(), TotalCount = total };
        });

        viewModel.Page = result.Items;
        viewModel.Total = result.TotalCount;
        return viewModel;
    }

    [Permission("automation.jobs", "read")]
    public async ValueTask<IEnumerable<Job>> GetChildJobs(JobIdRequest id)
    {
        var parent = await GetIdAsync(id);
        return Jobs.Where(m => m.ParentJobId == parent).ToArray().OrderBy(m => m.Id).ToArray();
    }

    [Permission("automation.jobs", "read")]
    public async ValueTask<IEnumerable<JobOutput>> GetJobOutput(JobIdRequest jobId)
    {
        var id = await GetIdAsync(jobId);
        var output = _database.GetTable<JobOutput>().Where(m => m.JobId == id).ToArray().OrderBy(m => m.Timestamp).ThenBy(m => m.Id).Skip(jobId.Skip);
        return (jobId.Take > 0 ? output.Take(jobId.Take) : output).ToArray();
    }

    [Permission("automation.jobs", "read")]
    public async ValueTask<IEnumerable<JobPipelineOutput>> GetJobPipelineOutput(JobIdRequest jobId)
    {
        var id = await GetIdAsync(jobId);
        return _database.GetTable<JobPipelineOutput>().Where(m => m.JobId == id).ToArray().OrderBy(m => m.Id).ToArray();
    }

    /// <summary>
    /// The job's output as a JSON array of entries whose Data is the line (JobLog's text form).
    /// </summary>
    [Permission("automation.jobs", "read")]
    public async ValueTask<Response<JobLog>> GetJobLog(JobIdRequest jobId)
    {
        var output = await GetJobOutput(new JobIdRequest { Id = jobId.Id, RunId = jobId.RunId, Take = 0 });
        var log = JsonConvert.SerializeObject(output.Select(m => new { m.Timestamp, Type = m.Type.ToString(), Data = m.Message }));
        return new Response<JobLog>(new JobLog { Id = await GetIdAsync(jobId), Log = log, Json = true });
    }

    /// <summary>
    /// Answers a feedback request: the waiting job (ExecutionCallback.RequestFeedback) reads it.
    /// </summary>
    [Permission("automation.jobs", "update")]
    public async ValueTask<Response<JobFeedback>> UpdateJobFeedback(JobFeedback item)
    {
        var table = _database.GetTable<JobFeedback>();
        var feedback = await table.GetAsync(item.Id);
        if (feedback == null)
            return new Response<JobFeedback>(ResponseType.NotFound);

        feedback.Data = item.Data;
        feedback.Complete = item.Complete;
        await table.UpdateAsync(feedback, nameof(JobFeedback.Data), nameof(JobFeedback.Complete));
        return new Response<JobFeedback>(feedback);
    }

    [Permission("automation.jobs", "read")]
    public async ValueTask<IEnumerable<JobParameter>> GetJobParameter(JobIdRequest jobId)
    {
        return await Jobs.GetJobParameters(await GetIdAsync(jobId));
    }
}
