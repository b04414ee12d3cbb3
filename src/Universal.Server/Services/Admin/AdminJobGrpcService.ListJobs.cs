/*
 * Lists jobs for the admin gRPC API under one of several mutually exclusive filter modes:
 * identity, workflow, parent job, or a combination of script, schedule and today. ListJobs rejects
 * conflicting filters first, then routes to one branch. Each branch checks read permissions on the
 * filtering resource before it queries. Every branch except the identity one returns a page of
 * mapped jobs with a total count and an offset-based continuation token. ManualJobAsync separately
 * resolves a script for manual execution and enforces its execute permission.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using UniversalAutomation.ViewModels;
using Job = PowerShellUniversal.Job;
using JobType = PowerShellUniversal.JobType;
using OrderDirection = PowerShellUniversal.OrderDirection;
using Schedule = PowerShellUniversal.Schedule;
using Script = PowerShellUniversal.Script;
using Workflow = PowerShellUniversal.Models.Workflows.Workflow;
using JobService = Daldevel.PowerShellUniversal.Admin.V1.JobService;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : JobService.JobServiceBase
{
    public override async Task<ListJobsResponse> ListJobs(ListJobsRequest request, ServerCallContext context)
    {
        // Today may be combined with no other filter. The identity branch below repeats this
        // check, but this one also covers requests without an identity.
        if (request.Today &&
            (!string.IsNullOrWhiteSpace(request.ParentJobId) ||
             !string.IsNullOrWhiteSpace(request.ScriptId) ||
             !string.IsNullOrWhiteSpace(request.ScheduleId) ||
             !string.IsNullOrWhiteSpace(request.WorkflowId)))
        {
            throw AdminGrpc.Invalid("job.incompatible_filters");
        }
        if (!string.IsNullOrWhiteSpace(request.Identity))
        {
            // An identity request must carry no other filter, so the identity listing never has to
            // combine criteria.
            if (request.Today ||
                !string.IsNullOrWhiteSpace(request.ParentJobId) ||
                !string.IsNullOrWhiteSpace(request.ScriptId) ||
                !string.IsNullOrWhiteSpace(request.ScheduleId) ||
                !string.IsNullOrWhiteSpace(request.WorkflowId))
            {
                throw AdminGrpc.Invalid("job.incompatible_filters");
            }

            return await ListIdentityJobsAsync(request, context);
        }

        // Today was already excluded above, so only parent, script and schedule can conflict with
        // a workflow here.
        if (!string.IsNullOrWhiteSpace(request.WorkflowId))
        {
            if (!string.IsNullOrWhiteSpace(request.ParentJobId) ||
                !string.IsNullOrWhiteSpace(request.ScriptId) ||
                !string.IsNullOrWhiteSpace(request.ScheduleId))
            {
                throw AdminGrpc.Invalid("job.incompatible_filters");
            }

            var workflow = await Database.GetTable<Workflow>().GetAsync(AdminGrpc.ParseId(request.WorkflowId, "workflow_id"))
                ?? throw AdminGrpc.NotFound("Workflow");
            // Both the generic resource read permission and the workflow's own optional
            // ReadPermission must pass.
            await RequirePermissionAsync(context, $"{workflow.Resource}/read");
            if (!string.IsNullOrWhiteSpace(workflow.ReadPermission))
                await RequirePermissionAsync(context, workflow.ReadPermission);
            var paged = AdminGrpc.Page(request.Page);
            // Unlike the general query below, this sets Archived and filters through a predicate
            // instead of view-model fields.
            JobPagedViewModel model = new()
            {
                Skip = paged.Offset,
                Take = paged.Limit,
                OrderBy = nameof(Job.Id),
                OrderDirection = OrderDirection.Descending,
                Archived = true
            };
            var (items, totalCount, isExact) = await GetReadablePageAsync(
                model,
                context,
                job => job.Type == JobType.Workflow && job.ScriptFullPath == workflow.Name);
            return new ListJobsResponse
            {
                Page = new PageInfo
                {
                    TotalCount = totalCount,
                    TotalCountIsExact = isExact,
                    ContinuationToken = items.Length == paged.Limit && totalCount > (long)paged.Offset + paged.Limit
                        ? (paged.Offset + paged.Limit).ToString()
                        : ""
                },
                Jobs = { items.Select(Map) }
            };
        }

        if (!string.IsNullOrWhiteSpace(request.ParentJobId))
        {
            // A parent filter excludes script and schedule. The workflow and identity cases have
            // already returned.
            if (!string.IsNullOrWhiteSpace(request.ScriptId) ||
                !string.IsNullOrWhiteSpace(request.ScheduleId))
            {
                throw AdminGrpc.Invalid("job.incompatible_filters");
            }
        }

        var (skip, take) = AdminGrpc.Page(request.Page);
        var parentId = string.IsNullOrWhiteSpace(request.ParentJobId)
            ? 0L
            : (await FindJobAsync(request.ParentJobId)).Id;
        // Children are loaded in full and paged in memory, so the total is always exact.
        if (parentId != 0L)
        {
            var children = (await GetReadableChildrenAsync(parentId, context))
                .OrderByDescending(job => job.Id)
                .ToArray();
            return new ListJobsResponse
            {
                Page = new PageInfo
                {
                    TotalCount = children.Length,
                    TotalCountIsExact = true,
                    ContinuationToken = children.Length > skip + take ? (skip + take).ToString() : ""
                },
                Jobs = { children.Skip(skip).Take(take).Select(Map) }
            };
        }

        // An empty script_id becomes 0, which means no script filter.
        var scriptId = string.IsNullOrWhiteSpace(request.ScriptId)
            ? 0L
            : AdminGrpc.ParseId(request.ScriptId, "script_id");
        Script? script = scriptId == 0L
            ? null
            : await Database.Scripts.FirstOrDefaultAsync(script => script.Id == scriptId) ?? throw AdminGrpc.NotFound("Script");
        if (script is not null)
            await RequirePermissionAsync(context, $"{script.Resource}/read");
        var scheduleId = string.IsNullOrWhiteSpace(request.ScheduleId)
            ? 0L
            : AdminGrpc.ParseId(request.ScheduleId, "schedule_id");
        if (scheduleId != 0L)
        {
            var schedule = await Database.GetTable<Schedule>().FirstOrDefaultAsync(schedule => schedule.Id == scheduleId)
                ?? throw AdminGrpc.NotFound("Schedule");
            await RequirePermissionAsync(context, $"automation.schedules.{schedule.Name}/read");
            // A schedule hidden by the git branch filter is reported as not found, which hides its
            // existence instead of giving a permission error.
            if (!context.GetHttpContext().RequestServices.GetRequiredService<IGitBranchFilterService>().IsAllowed(schedule))
                throw AdminGrpc.NotFound("Schedule");
        }
        // ScheduleId stays 0 and Script stays null when those filters are absent.
        JobPagedViewModel vm = new()
        {
            Skip = skip,
            Take = take,
            ParentId = parentId,
            Script = script?.FullPath,
            ScheduleId = scheduleId,
            Today = request.Today,
            OrderBy = nameof(Job.Id),
            OrderDirection = OrderDirection.Descending
        };
        var (jobs, count, exact) = await GetReadablePageAsync(vm, context);
        // The request is aborted before the response is built if the client cancelled during the
        // query.
        context.CancellationToken.ThrowIfCancellationRequested();
        return new ListJobsResponse
        {
            Page = new PageInfo
            {
                TotalCount = count,
                TotalCountIsExact = exact,
                ContinuationToken = jobs.Length == take && count > (long)skip + take
                    ? (skip + take).ToString()
                    : ""
            },
            Jobs = { jobs.Select(Map) }
        };
    }

    /// <summary>
    /// Resolves a script for manual execution and returns a new Job holding only its full path and
    /// the Script type.
    /// </summary>
    private async Task<Job> ManualJobAsync(string scriptId, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var id = AdminGrpc.ParseId(scriptId, "script_id");
        var script = await Database.Scripts.FirstOrDefaultAsync(script => script.Id == id) ?? throw AdminGrpc.NotFound("Script");
        // Execute permission, not read, is required, and it is checked before the disabled flag.
        await RequirePermissionAsync(context, $"{script.Resource}/execute");
        // A script that forbids manual invocation yields FailedPrecondition rather than a
        // permission error.
        if (script.DisableManualInvocation)
            throw new RpcException(new global::Grpc.Core.Status(StatusCode.FailedPrecondition, "job.manual_execution_disabled"));
        return new Job { ScriptFullPath = script.FullPath, Type = JobType.Script };
    }
}
