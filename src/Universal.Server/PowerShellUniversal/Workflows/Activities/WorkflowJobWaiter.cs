/*
 * Waits on the job service with no timeout and returns the finished job. A null result becomes an
 * InvalidOperationException whose message starts with the given job description.
 */
using UniversalAutomation;

namespace PowerShellUniversal.Workflows.Activities;

internal static class WorkflowJobWaiter
{
    private const int NoTimeout = -1;

    public static async Task<Job> WaitForCompletionAsync(IJobService jobService, Job job, string jobDescription)
    {
        ArgumentNullException.ThrowIfNull(jobService);
        ArgumentNullException.ThrowIfNull(job);

        var completedJob = await jobService.WaitJobAsync(job, NoTimeout).ConfigureAwait(false);
        return completedJob ?? throw new InvalidOperationException($"{jobDescription} did not complete.");
    }
}
