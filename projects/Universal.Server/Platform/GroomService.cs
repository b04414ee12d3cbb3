using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Platform;

/// <summary>
/// The recurring groom pass the settings schedule (every GroomInterval minutes): jobs older than
/// GroomDays, jobs that never finished older than AbandonedJobGroomDays and database log entries
/// older than LogGroomDays are removed. A retention of 0 days keeps everything.
/// </summary>
[Service(typeof(IGroomService), ServiceLifetime.Transient)]
public class GroomService : IGroomService
{
    private readonly IDatabase _database;

    public GroomService(IDatabase database)
    {
        _database = database;
    }

    public async Task Groom()
    {
        var settings = _database.GetTable<Settings>().FirstOrDefault();
        if (settings == null)
            return;

        if (settings.GroomDays > 0)
            await _database.GroomJobsAsync(settings.GroomDays);

        if (settings.AbandonedJobGroomDays > 0)
        {
            var cutoff = DateTime.UtcNow.AddDays(-settings.AbandonedJobGroomDays);
            await _database.GetTable<Job>().DeleteWhereAsync(job => job.CreatedTime < cutoff && (job.Status == JobStatus.Queued || job.Status == JobStatus.Running
                || job.Status == JobStatus.WaitingOnFeedback || job.Status == JobStatus.Canceling || job.Status == JobStatus.InBreakpoint));
        }

        if (settings.LogGroomDays > 0)
            await _database.Logging.TruncateAsync(DateTime.UtcNow.AddDays(-settings.LogGroomDays));
    }
}
