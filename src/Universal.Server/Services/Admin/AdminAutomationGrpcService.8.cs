/*
 * Returns a filtered, sorted, paged list of test runs over gRPC to callers holding the testing
 * read permission. GetTestRuns checks access through Authorized, narrows the TestRuns query by
 * path and search text, counts the matches, then orders, pages and maps them into the response.
 */
using System.Linq;
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
  public override async Task<TestingRuns> GetTestRuns(GetTestRunsRequest request, ServerCallContext context)
  {
    // Permission is checked before any query runs, so denied callers never reach the database.
    if (!await Authorized(context, PowerShellUniversal.Constants.ReadTesting))
    {
      throw ServiceError("PermissionDenied", "User does not have permission", $"Requires permission {PowerShellUniversal.Constants.ReadTesting}.");
    }

    var query = db.Context.TestRuns.AsQueryable();
    if (!string.IsNullOrWhiteSpace(request.Path))
    {
      query = query.Where(run => run.Path == request.Path);
    }

    // Unlike Path, this uses IsNullOrEmpty, so a whitespace-only search still filters on paths
    // containing that whitespace.
    if (!string.IsNullOrEmpty(request.Search))
    {
      query = query.Where(run => run.Path != null && run.Path.Contains(request.Search));
    }

    // The count is taken after filtering but before paging, so it covers all matches, not just the
    // returned page.
    var total = await query.CountAsync(context.CancellationToken);
    // An unrecognised or empty Sort falls back to ascending Id and ignores Descending; for
    // EndTime, runs with a default end time sort by their start time.
    var orderedQuery = request.Sort switch
    {
      "EndTime" when request.Descending => query.OrderByDescending(run => run.EndTime == default ? run.StartTime : run.EndTime),
      "EndTime" => query.OrderBy(run => run.EndTime == default ? run.StartTime : run.EndTime),
      "Path" when request.Descending => query.OrderByDescending(run => run.Path),
      "Path" => query.OrderBy(run => run.Path),
      "Total" when request.Descending => query.OrderByDescending(run => run.Total),
      "Total" => query.OrderBy(run => run.Total),
      "ErrorCount" when request.Descending => query.OrderByDescending(run => run.ErrorCount),
      "ErrorCount" => query.OrderBy(run => run.ErrorCount),
      "FailureCount" when request.Descending => query.OrderByDescending(run => run.FailureCount),
      "FailureCount" => query.OrderBy(run => run.FailureCount),
      "SkippedCount" when request.Descending => query.OrderByDescending(run => run.SkippedCount),
      "SkippedCount" => query.OrderBy(run => run.SkippedCount),
      "IgnoredCount" when request.Descending => query.OrderByDescending(run => run.IgnoredCount),
      "IgnoredCount" => query.OrderBy(run => run.IgnoredCount),
      _ => query.OrderBy(run => run.Id)
    };

    // Id as a tie-breaker keeps page boundaries stable when sort values repeat; Skip 20 and Take
    // 10 return the 21st to 30th runs.
    var records = await orderedQuery.ThenBy(run => run.Id).Skip(request.Skip).Take(request.Take).ToListAsync(context.CancellationToken);
    var response = new TestingRuns
    {
      Page = Page(total, request.Skip, request.Take)
    };
    response.Items.Add(records.Select(MapTestingRun));
    return response;
  }

  private async Task<bool> Authorized(ServerCallContext context, string permission)
  {
    var httpContext = context.GetHttpContext();
    var current = httpContext.RequestServices.GetRequiredService<IIntegratedRequestContextAccessor>().Current;
    // The integrated context is used only when it has both an identity name and permissions;
    // otherwise the HTTP user principal is checked.
    return current?.Identity?.Name != null && current?.Permissions != null
      ? authManager.IsAuthorized(current.Identity.Name, current.Permissions, permission)
      : await authManager.IsAuthorized(httpContext.User, permission, null);
  }
}
