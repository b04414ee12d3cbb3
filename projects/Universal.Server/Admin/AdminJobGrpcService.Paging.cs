using Grpc.Core;
using PowerShellUniversal;
using UniversalAutomation.ViewModels;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService
{
    /// <summary>
    /// One page of the jobs the view model selects that the caller may read (and that pass the
    /// optional filter). The jobs service gives the candidates, newest first as the model orders
    /// them; readability is checked per job as CanReadJobAsync does, so the total is exact.
    /// </summary>
    private async Task<(Job[] Items, long TotalCount, bool IsExact)> GetReadablePageAsync(
        JobPagedViewModel model, ServerCallContext context, Func<Job, bool> filter = null)
    {
        var (skip, take) = (model.Skip, model.Take);
        model.Skip = 0;
        model.Take = int.MaxValue;
        var candidates = (await _data.GetJobs(model)).Page ?? [];
        model.Skip = skip;
        model.Take = take;

        var canReadAllJobs = await HasPermissionAsync(context, "automation.jobs/read");
        var readable = new List<Job>();
        foreach (var job in candidates.Where(job => filter is null || filter(job)))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            if (await CanReadJobAsync(job, context, canReadAllJobs))
            {
                readable.Add(job);
            }
        }

        return (readable.Skip(skip).Take(take).ToArray(), readable.Count, true);
    }
}

internal sealed partial class AdminJobGrpcService
{
    /// <summary>A value stored as a serialized (CLIXML "&lt;Objs") payload.</summary>
    private static bool IsSerializedValue(string value) =>
        value?.TrimStart().StartsWith("<Objs", StringComparison.Ordinal) == true;
}

internal static class ScriptParameterSetExtensions
{
    /// <summary>A set a caller may pick: any named set except PowerShell's "all sets" marker.</summary>
    internal static bool IsValidParameterSet(this Script script, string name) =>
        !string.IsNullOrWhiteSpace(name) && !string.Equals(name, "__AllParameterSets", StringComparison.OrdinalIgnoreCase);
}
