/*
 * Decides whether the caller of a job gRPC call holds a named permission, first from the request
 * accessor's security context and otherwise from the call's HTTP user.
 */
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using JobService = Daldevel.PowerShellUniversal.Admin.V1.JobService;

namespace Universal.Server.Services.Admin
{
    internal sealed partial class AdminJobGrpcService : JobService.JobServiceBase
    {
        private async Task<bool> HasPermissionAsync(ServerCallContext context, string permission)
        {
            // With no permission handler, every permission is denied.
            if (_pipelinePermissionHandler == null)
            {
                return false;
            }
            SecurityContext? current = _requestAccessor?.Current;
            if (current != null)
            {
                var identity = current.Identity;
                if (identity != null)
                {
                    string? name = identity.Name;
                    if (name != null)
                    {
                        var permissions = current.Permissions;
                        if (permissions != null)
                        {
                            // Used only when the context, its identity name and its permissions
                            // are all present; this overload answers without awaiting.
                            return _pipelinePermissionHandler.IsAuthorized(name, permissions, permission);
                        }
                    }
                }
            }
            // Reached when any of those is missing, so the HTTP context's user principal is
            // checked instead.
            return await _pipelinePermissionHandler.IsAuthorized(context.GetHttpContext().User, permission, null);
        }
    }
}
