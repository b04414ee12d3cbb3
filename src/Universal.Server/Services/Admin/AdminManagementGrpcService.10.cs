/*
 * Creates or updates one admin management resource over gRPC and returns the saved item. For
 * updates it loads the existing model, checks that it can be updated and that the expected
 * revision matches, and requires a non-empty update mask. Every mask path must be an editable
 * field for the item's kind. Names are checked for uniqueness, then a kind-specific save helper
 * runs and its result is mapped back to a ManagementItem. Each helper gets a predicate that
 * accepts every field path on create and only masked paths on update.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Newtonsoft.Json;
using PowerShellUniversal;
namespace Universal.Server.Services.Admin;
internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    public override async Task<ManagementItem> Save(ManagementSaveRequest request, ServerCallContext context)
    {
        var input = request.Value ?? throw AdminGrpc.Invalid("RequiredFields");
        var create = request.Mode == ManagementSaveMode.Create;
        // Vaults need edit rights even on create, and this check runs before any lookup.
        if (input.Kind == ManagementKind.Vault && !await CanEditAsync(input.Kind)) throw ReadOnly();
        // On create no lookup happens, so existing is null and the CanUpdate and revision checks
        // are skipped. The same happens if Find returns null.
        var existing = create ? null : Find(new ManagementReference { Kind = input.Kind, Id = input.Resource.Id });
        if (existing != null)
        {
            var current = await MapAsync(existing, input.Kind, context);
            if (!current.CanUpdate) throw ReadOnly();
            CheckRevision(current, request.ExpectedRevision);
        }

        if (!create)
        {
            var mask = request.UpdateMask;
            var paths = mask?.Paths.Count ?? 0;
            // A missing mask counts as zero paths, so an update without one is rejected.
            if (paths == 0) throw AdminGrpc.Invalid("RequiredFields");
        }

        // Paths are compared ordinally, so they are case-sensitive. A mask sent with a create must
        // also stay within the editable fields.
        var changes = request.UpdateMask?.Paths.ToHashSet(StringComparer.Ordinal) ?? [];
        var allowed = EditableFields(input.Kind);
        if (changes.Any(path => !allowed.Contains(path))) throw AdminGrpc.Invalid("RequiredFields");
        if (input.Kind == ManagementKind.Permission)
        {
            // Permissions return here and skip the name and uniqueness checks below.
            var saved = await SavePermissionAsync(input, existing as Permission, path => create || changes.Contains(path), context);
            return await MapAsync(saved, input.Kind, context);
        }
        // Only rate limit and API documentation names are trimmed, both the incoming name and the
        // stored names it is compared with.
        var trimmed = input.Kind is ManagementKind.RateLimit or ManagementKind.ApiDocumentation;
        string Text(string value) => trimmed ? value?.Trim() : value;
        // On update, a mask such as {"description"} keeps the existing model's name.
        var name = Text(create || changes.Contains("name") ? input.Resource.Name : ModelName(existing));
        if (string.IsNullOrWhiteSpace(name)) throw AdminGrpc.Invalid("RequiredFields");
        // Other items are found by id, except vaults, which are found by name. Names match
        // case-insensitively, so "Admins" conflicts with an existing "admins". Users get their own
        // error code.
        if (Models(input.Kind).Any(item => (input.Kind == ManagementKind.Vault ? !string.Equals(ModelName(item), ModelName(existing), StringComparison.OrdinalIgnoreCase) : ModelId(item) != ModelId(existing)) && string.Equals(Text(ModelName(item)), name, StringComparison.OrdinalIgnoreCase))) throw AdminGrpc.Invalid(input.Kind == ManagementKind.User ? "UserAlreadyExists" : "ManagementNameMustBeUnique");

        // Computer only matches in create mode, so updating a computer falls through to the
        // default arm and is rejected. Users are saved without awaiting.
        object value = input.Kind switch
        {
            ManagementKind.Environment => await SaveEnvironmentAsync(input, existing as ExecutionEnvironment, path => create || changes.Contains(path)),
            ManagementKind.Tag => await SaveTagAsync(input, existing as Tag, path => create || changes.Contains(path)),
            ManagementKind.Trigger => await SaveTriggerAsync(input, existing as PowerShellUniversal.Trigger, path => create || changes.Contains(path), request, context),
            ManagementKind.Role => await SaveRoleAsync(input, existing as Role, path => create || changes.Contains(path)),
            ManagementKind.User => SaveIdentity(input, existing as Identity, path => create || changes.Contains(path), request, context),
            ManagementKind.Computer when create => await SaveComputerAsync(input),
            ManagementKind.ComputerGroup => await SaveComputerGroupAsync(input, existing as ComputerGroup, path => create || changes.Contains(path)),
            ManagementKind.PublishedFolder => await SavePublishedFolderAsync(input, existing as PublishedFolder, path => create || changes.Contains(path)),
            ManagementKind.Vault => await SaveVaultAsync(input, existing as Vault, path => create || changes.Contains(path), context),
            ManagementKind.RateLimit => await SaveRateLimitAsync(input, existing as RateLimitRule, path => create || changes.Contains(path), context.CancellationToken),
            ManagementKind.ApiDocumentation => await SaveApiDocumentationAsync(input, existing as EndpointDocumentation, path => create || changes.Contains(path)),
            ManagementKind.PortalPage => await SavePortalPageAsync(input, existing as PortalPage, path => create || changes.Contains(path), context),
            ManagementKind.PortalWidget => await SavePortalWidgetAsync(input, existing as PortalComponent, path => create || changes.Contains(path), context),
            ManagementKind.Middleware => await SaveMiddlewareAsync(input, existing as PowerShellMiddleware, path => create || changes.Contains(path)),
            _ => throw AdminGrpc.Invalid("RequiredFields")
        };
        return await MapAsync(value, input.Kind, context);
    }
}
