/*
 * Decides whether a code-assistance request for an admin editor may go ahead, and throws an
 * RpcException when it may not. The method first checks the request's shape. It then branches on
 * the resource name and applies the checks that resource needs: a license where required, that the
 * record exists, and a read permission for the caller's user from the HTTP context. Any name not
 * handled by an earlier branch falls through to the script lookup at the end. A normal return
 * means the request is allowed.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using Endpoint = PowerShellUniversal.Endpoint;
using Module = PowerShellUniversal.Module;
using PortalComponent = PowerShellUniversal.PortalComponent;
using PortalPage = PowerShellUniversal.PortalPage;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Role = PowerShellUniversal.Role;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    /// <summary>
    /// Returns without a value when the request is allowed. Every refusal is thrown as an
    /// RpcException, either built directly or taken from the AdminGrpc helpers.
    /// </summary>
    private async Task AuthorizeCodeAsync(CodeAssistanceRequest request, ServerCallContext context)
    {
        // A null Resource yields a null Name, which matches no listed name, so the later
        // Resource.Id uses never see null. Offset may equal the content length, which puts the
        // cursor at the end: for "Get-" (length 4), offset 4 passes and offset 5 throws.
        // TriggerCharacter may be empty or a single character.
        if (request.Resource?.Name is not ("automation.scripts" or "apis.endpoints" or "security.roles" or "settings.files" or "apps" or
                "security.authentication" or "platform.vaults" or "platform.modules" or "apis.docs" or "platform.publishedfolders" or
                "portal.pages" or "portal.components" or "platform.middleware") ||
            string.IsNullOrWhiteSpace(request.Resource.Id) ||
            !IsCodeProperty(request.Resource.Name, request.Property) ||
            request.Language != "powershell" ||
            request.Offset < 0 ||
            request.Offset > request.Content.Length ||
            request.TriggerCharacter.Length > 1)
            throw AdminGrpc.Invalid("Unsupported code editor request.");
        // Vault code is addressed by the fixed id "vaults.ps1" rather than a database id, so no
        // record lookup happens here.
        if (request.Resource.Name == "platform.vaults")
        {
            if (request.Resource.Id != "vaults.ps1")
                throw AdminGrpc.Invalid("Unsupported code editor request.");

            if (!_licenseService.IsLicensed())
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));

            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "platform.vaults/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            // After the awaited checks, a call cancelled by the client stops here instead of
            // returning as authorized.
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        if (request.Resource.Name is "portal.pages" or "portal.components")
        {
            // The id is parsed before the license check, so any error from parsing is raised ahead
            // of LicenseRequired.
            var portalId = AdminGrpc.ParseId(request.Resource.Id, "id");
            if (!_licenseService.IsLicensed())
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
            // Pages and components share one branch but are looked up in different tables. A
            // missing record of either kind is reported as "Resource".
            if (request.Resource.Name == "portal.pages")
            {
                if (await _database.GetTable<PortalPage>().GetAsync(portalId) == null)
                    throw AdminGrpc.NotFound("Resource");
            }
            else if (await _database.GetTable<PortalComponent>().GetAsync(portalId) == null)
            {
                throw AdminGrpc.NotFound("Resource");
            }
            // The permission name comes from the resource name, so a page becomes
            // "portal.pages/read" and a component becomes "portal.components/read".
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, $"{request.Resource.Name}/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        if (request.Resource.Name == "apis.docs")
        {
            if (!_licenseService.IsLicensed())
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
            // The id is parsed inside the lookup call, and that happens only after the license
            // check passes.
            var document = await _database.GetTable<EndpointDocumentation>().GetAsync(AdminGrpc.ParseId(request.Resource.Id, "id"));
            if (document == null)
                throw AdminGrpc.NotFound("Resource");
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "apis.docs/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        // Middleware needs no license check; only its existence and read permission are checked.
        if (request.Resource.Name == "platform.middleware")
        {
            var middleware = await _database.GetTable<PowerShellMiddleware>().GetAsync(AdminGrpc.ParseId(request.Resource.Id, "id"));
            if (middleware == null)
                throw AdminGrpc.NotFound("Resource");
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "platform.middleware/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        // A missing module is reported as "Module" and not as the generic "Resource".
        if (request.Resource.Name == "platform.modules")
        {
            var module = await _database.GetTable<Module>().GetAsync(AdminGrpc.ParseId(request.Resource.Id, "id"));
            if (module == null)
                throw AdminGrpc.NotFound("Module");
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "platform.modules/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        if (request.Resource.Name == "settings.files")
        {
            // The returned path is not used. The call runs only for what it may throw on the given
            // id, and it does so before file access is checked.
            ConfigurationPath(request.Resource.Id, false);
            // File access is checked through RequireFilesAccessAsync with "read" rather than
            // through a direct permission name.
            await RequireFilesAccessAsync("read", context);
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        if (request.Resource.Name == "security.authentication")
        {
            // A missing license here is reported with StatusCode.PermissionDenied, carrying the
            // same "LicenseRequired" message used elsewhere.
            if (!_licenseService.IsLicensed())
                throw new RpcException(new Status(StatusCode.PermissionDenied, "LicenseRequired"));
            var method = await _database.GetTable<AuthenticationMethod>().GetAsync(AdminGrpc.ParseId(request.Resource.Id, "id"));
            // Only Windows authentication methods have editable code here. A method of any other
            // type gets the same not-found answer as a missing one.
            if (method == null || method.Type != AuthenticationMethodType.Windows)
                throw AdminGrpc.NotFound("Authentication");
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "security.authentication/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        if (request.Resource.Name == "apps")
        {
            // Apps are stored as Dashboard records.
            var app = await _database.GetTable<Dashboard>().GetAsync(AdminGrpc.ParseId(request.Resource.Id, "id"));
            if (app == null)
                throw AdminGrpc.NotFound("App");
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "apps/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            return;
        }
        if (request.Resource.Name == "security.roles")
        {
            // A role must exist before its read permission is checked.
            var role = await _database.GetTable<Role>().GetAsync(AdminGrpc.ParseId(request.Resource.Id, "id"));
            if (role == null)
                throw AdminGrpc.NotFound("Role");
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "security.roles/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        if (request.Resource.Name == "platform.publishedfolders")
        {
            // Published folders require a license before the record lookup.
            if (!_licenseService.IsLicensed())
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
            var folder = await _database.GetTable<PublishedFolder>().GetAsync(AdminGrpc.ParseId(request.Resource.Id, "id"));
            if (folder == null)
                throw AdminGrpc.NotFound("Published folder");
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "platform.publishedfolders/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        if (request.Resource.Name == "apis.endpoints")
        {
            // An endpoint must exist, and the caller needs "apis.endpoints/read".
            var endpoint = await _database.GetTable<Endpoint>().GetAsync(AdminGrpc.ParseId(request.Resource.Id, "id"));
            if (endpoint == null)
                throw AdminGrpc.NotFound("Endpoint");
            if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, "apis.endpoints/read", null))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            context.CancellationToken.ThrowIfCancellationRequested();
            return;
        }
        // Every other listed name has its own branch above, so only "automation.scripts" reaches
        // this point. Scripts are fetched through the script service rather than read directly
        // from a table.
        var script = await _scriptService.Get(new LongRequest(AdminGrpc.ParseId(request.Resource.Id, "id")));
        if (script == null)
            throw AdminGrpc.NotFound("Script");
        // A blank path would give the permission name "automation.scripts./read", so it is
        // rejected first.
        if (string.IsNullOrWhiteSpace(script.FullPath))
            throw AdminGrpc.Invalid("Script has no resource path.");
        // Backslashes become forward slashes and outer slashes are trimmed. For example,
        // "\Folder\Test.ps1" gives "automation.scripts.Folder/Test.ps1/read", so permission is
        // checked per script path.
        var scriptPath = $"automation.scripts.{script.FullPath.Replace('\\', '/').Trim('/')}/read";
        if (!await _permissionHandler.IsAuthorized(context.GetHttpContext().User, scriptPath, null))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        // The script branch ends without a return statement, so this cancellation check is its
        // final step.
        context.CancellationToken.ThrowIfCancellationRequested();
    }
}
