/*
 * Creates or updates a workflow over gRPC: it checks license, editability and permission, then
 * loads the existing record under a shared write gate. Updates must match the current revision and
 * name their fields in the update mask. Only masked fields are copied onto a new model holding the
 * stored values, and name and parameter rules are checked. The model service then saves it, and
 * the saved record is projected back to the caller.
 */
using System.Linq.Expressions;
using System.Management.Automation;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using Workflow = Daldevel.PowerShellUniversal.Admin.V1.Workflow;
using WorkflowModel = PowerShellUniversal.Models.Workflows.Workflow;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
    public override async Task<Workflow> SaveWorkflow(SaveWorkflowRequest request, ServerCallContext context)
    {
        RequireWorkflowLicense(context);
        await EnsureEditableAsync();

        var workflow = request.Workflow ?? throw AdminGrpc.Invalid("WorkflowRequired");
        // A blank or missing resource id means create; any other id means update of that record.
        var create = string.IsNullOrWhiteSpace(workflow.Resource?.Id);

        if (!await WorkflowAuthorizedAsync(create ? "create" : "update", context))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }

        // Saves that pass through this gate run one at a time, so the revision and duplicate-name
        // checks cannot interleave with another save; it is taken only after the cheap rejections
        // above.
        await WorkflowWrites.WaitAsync(context.CancellationToken);

        try
        {
            var existing = create
                ? null
                : await RequireWorkflowAsync(workflow.Resource!.Id, context);

            if (existing?.ReadOnly ?? false)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "WorkflowReadOnly"));
            }

            if (!create)
            {
                // Optimistic concurrency: an update must carry the revision it was based on, so an
                // empty revision or one that no longer matches the stored record is rejected with
                // Aborted.
                if (string.IsNullOrWhiteSpace(request.ExpectedRevision) ||
                    request.ExpectedRevision != WorkflowRevision(existing))
                {
                    throw new RpcException(new Status(StatusCode.Aborted, "WorkflowRevisionChanged"));
                }
            }

            // Updates need a non-empty mask, and every mask path, on create or update, must be a
            // known workflow field.
            if ((!create && !(request.UpdateMask?.Paths.Count > 0)) ||
                (request.UpdateMask?.Paths.Any(path => !WorkflowFields.Contains(path)) ?? false))
            {
                throw AdminGrpc.Invalid("WorkflowInvalidFields");
            }

            // Stored values are copied into a fresh model, so fields outside the mask keep their
            // current values when saved.
            var item = existing is not null
                ? new WorkflowModel
                {
                    Id = existing.Id,
                    Name = existing.Name,
                    Description = existing.Description,
                    Definition = existing.Definition,
                    ReadOnly = existing.ReadOnly,
                    Module = existing.Module,
                    Command = existing.Command,
                    SourceModule = existing.SourceModule,
                    SourceModuleBase = existing.SourceModuleBase,
                    ReadPermission = existing.ReadPermission,
                    WorkflowParameters = existing.WorkflowParameters,
                }
                : new WorkflowModel();

            if (Includes("resource.name"))
            {
                // A missing name becomes an empty string, which the name check below then rejects.
                item.Name = workflow.Resource?.Name?.Trim() ?? "";
            }

            if (Includes("description"))
            {
                item.Description = workflow.Description;
            }

            // Runs even when the name is not in the mask. For example, renaming to "Deploy" fails
            // if a different workflow is already called "deploy", since the match ignores case.
            if (string.IsNullOrWhiteSpace(item.Name) ||
                item.Name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0 ||
                database.Get<WorkflowModel>().Any(other =>
                    other.Id != item.Id &&
                    string.Equals(other.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw AdminGrpc.Invalid("WorkflowInvalidName");
            }

            if (Includes("parameters"))
            {
                // Parameter names must be non-blank and unique ignoring case, so "Env" and "env"
                // fail. Ids that are blank or "0" may repeat; any other id must be unique.
                if (workflow.Parameters.Any(value => string.IsNullOrWhiteSpace(value.Name)) ||
                    workflow.Parameters
                        .Where(value => !string.IsNullOrWhiteSpace(value.Id) && value.Id != "0")
                        .GroupBy(value => value.Id)
                        .Any(group => group.Count() > 1) ||
                    workflow.Parameters
                        .Select(value => value.Name)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count() != workflow.Parameters.Count)
                {
                    throw AdminGrpc.Invalid("WorkflowInvalidParameters");
                }

                item.WorkflowParameters = workflow.Parameters
                    .Select(parameter => ToWorkflowParameter(parameter, existing))
                    .ToList();
            }

            if (Includes("steps"))
            {
                // Uses item.Name, so it runs after the name is applied from the request.
                item.Definition = await BuildWorkflowDefinitionAsync(item.Name, workflow.Steps, context);
            }

            var models = context.GetHttpContext().RequestServices.GetRequiredService<IModelService<WorkflowModel>>();

            var saved = create
                ? await models.CreateAsync((ModelOperationContext<WorkflowModel>)item)
                : await models.UpdateAsync((ModelOperationContext<WorkflowModel>)item);

            return await ProjectWorkflowAsync(saved, context, true);
        }
        finally
        {
            // Releases the gate on success and on every exception thrown after it was taken.
            WorkflowWrites.Release();
        }

        // A create with no mask, or an empty one, applies every field; otherwise a field applies
        // only if its path is in the mask.
        bool Includes(string path) =>
            (create && (request.UpdateMask is null || request.UpdateMask.Paths.Count == 0)) ||
            request.UpdateMask?.Paths.Contains(path) == true;
    }
}
