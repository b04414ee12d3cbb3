/*
 * Resolves admin management requests to the stored records they name, and decides whether the
 * caller may act on each kind of record. Models maps a ManagementKind to the full list of its
 * records: most come from the database, vaults come from the secrets service and portal resources
 * from the portal resource service. Find and FindAsync then pick one record by name or numeric id,
 * while cache entries come from CacheModelsAsync instead. ResourceName turns a kind into the
 * permission resource that AuthorizedAsync, RequireAsync and CapabilitiesAsync check against the
 * caller's user.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using Script = PowerShellUniversal.Script;
using AppToken = PowerShellUniversal.AppToken;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Identity = PowerShellUniversal.Identity;
using PortalComponent = PowerShellUniversal.PortalComponent;
using PortalPage = PowerShellUniversal.PortalPage;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Role = PowerShellUniversal.Role;
using Trigger = PowerShellUniversal.Trigger;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : Daldevel.PowerShellUniversal.Admin.V1.ManagementService.ManagementServiceBase
{
    /// <summary>
    /// Triggers, AppTokens and Computers are built with GetTable plus Include, so their parameters,
    /// identity and creator, or tags are loaded with them before ToList. Middleware is sorted by
    /// Type, then Order, then Name ignoring case. Cache and any unlisted kind throw
    /// "RequiredFields", which is why cache lookups must go through FindAsync.
    /// </summary>
    System.Collections.Generic.IEnumerable<object> Models(ManagementKind kind)
    {
        return kind switch
        {
            ManagementKind.Environments => database.Get<ExecutionEnvironment>(),
            ManagementKind.Tags => database.Get<Tag>(),
            ManagementKind.Triggers => database.GetTable<Trigger>().Include(item => item.Parameters).ToList(),
            ManagementKind.Processes => database.Get<ChildProcess>(),
            ManagementKind.Roles => database.Get<Role>(),
            ManagementKind.Identities => database.Get<Identity>(),
            ManagementKind.Permissions => PermissionModels(),
            ManagementKind.AppTokens => database.GetTable<AppToken>().Include(item => item.Identity).Include(item => item.CreatedBy).ToList(),
            ManagementKind.Vaults => secrets.GetVaults(),
            ManagementKind.RateLimits => database.Get<RateLimitRule>(),
            ManagementKind.ApiDocumentation => database.Get<EndpointDocumentation>(),
            ManagementKind.Computers => database.GetTable<Computer>().Include(item => item.Tags).ToList(),
            ManagementKind.ComputerGroups => database.Get<ComputerGroup>(),
            ManagementKind.PublishedFolders => database.Get<PublishedFolder>(),
            ManagementKind.PortalPages => database.Get<PortalPage>(),
            ManagementKind.PortalWidgets => database.Get<PortalComponent>(),
            ManagementKind.PortalResources => portalResources.GetResources(null),
            ManagementKind.Middleware => database.Get<PowerShellMiddleware>().OrderBy(item => item.Type).ThenBy(item => item.Order).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            _ => throw AdminGrpc.Invalid("RequiredFields")
        };
    }

    /// <summary>
    /// For Cache, the key prefers Name and falls back to Id, and it must match exactly (ordinal,
    /// case-sensitive). For example, Name "  " and Id "abc" give the key "abc". Every other kind
    /// goes to the synchronous Find.
    /// </summary>
    async Task<object> FindAsync(ManagementReference reference, ServerCallContext context)
    {
        if (reference.Kind == ManagementKind.Cache)
        {
            var key = string.IsNullOrWhiteSpace(reference.Name) ? reference.Id : reference.Name;
            if (string.IsNullOrWhiteSpace(key))
                throw AdminGrpc.Invalid("RequiredFields");
            return (await CacheModelsAsync(context, null)).FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal)) ?? throw AdminGrpc.NotFound("Resource");
        }

        return Find(reference);
    }

    /// <summary>
    /// For vaults the lookup is always by name, with Id preferred over Name, which is the reverse
    /// of the cache rule. Other kinds match Name ignoring case only when Id is blank; otherwise Id
    /// is parsed and compared with ModelId. If several records share a name, the first one in
    /// Models order wins.
    /// </summary>
    object Find(ManagementReference reference)
    {
        if (reference.Kind == ManagementKind.Vaults)
        {
            var name = string.IsNullOrWhiteSpace(reference.Id) ? reference.Name : reference.Id;
            return Models(reference.Kind).FirstOrDefault(item => string.Equals(ModelName(item), name, StringComparison.OrdinalIgnoreCase)) ?? throw AdminGrpc.NotFound("Resource");
        }
        if (string.IsNullOrWhiteSpace(reference.Id) && !string.IsNullOrWhiteSpace(reference.Name))
            return Models(reference.Kind).FirstOrDefault(item => string.Equals(ModelName(item), reference.Name, StringComparison.OrdinalIgnoreCase)) ?? throw AdminGrpc.NotFound("Resource");
        var id = AdminGrpc.ParseId(reference.Id, "id");
        return Models(reference.Kind).FirstOrDefault(item => ModelId(item) == id) ?? throw AdminGrpc.NotFound("Resource");
    }

    /// <summary>
    /// The script is found by exact FullPath. It must pass a read check on its own Resource and is
    /// then loaded again through scripts.Get. A miss at either step throws NotFound "Script".
    /// </summary>
    async Task<Script> FindScriptAsync(string path, ServerCallContext context)
    {
        var script = database.Get<Script>().FirstOrDefault(item => item.FullPath == path) ?? throw AdminGrpc.NotFound("Script");
        if (!await permissions.IsAuthorized(context.GetHttpContext().User, $"{script.Resource}/read", null))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        return await scripts.Get(new LongRequest(script.Id)) ?? throw AdminGrpc.NotFound("Script");
    }

    /// <summary>
    /// Items that do not implement IModel report id 0.
    /// </summary>
    static long ModelId(object item) => item is IModel model ? model.Id : 0;

    /// <summary>
    /// The arms are tried in order, so an item that fits more than one shape uses the first. A null
    /// name becomes "", and unknown shapes also give "", so name comparisons never see null.
    /// </summary>
    static string ModelName(object item) => item switch
    {
        INameModel model => model.Name ?? "",
        CacheItem cache => cache.Key ?? "",
        IRequiredNameModel required => required.Name,
        PortalResource resource => resource.Title ?? "",
        _ => ""
    };

    /// <summary>
    /// This is the permission prefix. For example, Tags with access "read" is checked as
    /// "settings.tags/read". PortalResources maps to the bare "portal".
    /// </summary>
    static string ResourceName(ManagementKind kind) => kind switch
    {
        ManagementKind.Environments => "settings.environments",
        ManagementKind.Tags => "settings.tags",
        ManagementKind.Triggers => "automation.triggers",
        ManagementKind.Processes => "platform.processes",
        ManagementKind.Roles => "security.roles",
        ManagementKind.Identities => "security.identities",
        ManagementKind.Permissions => "security.permissions",
        ManagementKind.AppTokens => "security.tokens",
        ManagementKind.Computers => "platform.computers",
        ManagementKind.ComputerGroups => "platform.computergroups",
        ManagementKind.Cache => "platform.cache",
        ManagementKind.PublishedFolders => "platform.publishedfolders",
        ManagementKind.Vaults => "platform.vaults",
        ManagementKind.RateLimits => "platform.ratelimits",
        ManagementKind.ApiDocumentation => "apis.docs",
        ManagementKind.PortalPages => "portal.pages",
        ManagementKind.PortalWidgets => "portal.components",
        ManagementKind.PortalResources => "portal",
        ManagementKind.Middleware => "platform.middleware",
        _ => throw AdminGrpc.Invalid("RequiredFields")
    };

    Task<bool> AuthorizedAsync(ManagementKind kind, string access, ServerCallContext context) =>
        permissions.IsAuthorized(context.GetHttpContext().User, $"{ResourceName(kind)}/{access}", null);

    /// <summary>
    /// Cancellation is checked first, then authentication, then permission, then license. Because
    /// of the short-circuit `||`, an unauthenticated user is denied before any permission lookup.
    /// Kinds left out of the license list, such as Environments, Identities, AppTokens, the portal
    /// kinds and Middleware, skip the license check.
    /// </summary>
    async Task RequireAsync(ManagementKind kind, string access, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        if (context.GetHttpContext().User.Identity?.IsAuthenticated != true || !await AuthorizedAsync(kind, access, context))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        if ((kind is ManagementKind.Tags or ManagementKind.Triggers or ManagementKind.Processes or ManagementKind.Roles
                or ManagementKind.Vaults or ManagementKind.RateLimits or ManagementKind.ApiDocumentation or ManagementKind.Computers
                or ManagementKind.ComputerGroups or ManagementKind.Cache or ManagementKind.PublishedFolders or ManagementKind.Permissions)
            && !lfo.IsLicensed())
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
    }

    /// <summary>
    /// This only builds the exception; callers must throw it themselves.
    /// </summary>
    static RpcException ReadOnly() => new(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));
    /// <summary>
    /// A blank expected revision is treated as a conflict, so every edit must send the stored
    /// revision, and it must match exactly.
    /// </summary>
    static void CheckRevision(ManagementItem existing, string expected)
    {
        if (string.IsNullOrWhiteSpace(expected) || existing.Resource.Revision != expected)
            throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
    }

    /// <summary>
    /// Patch, delete and run are each checked separately. Run is granted only for Environments and
    /// reuses the "update" permission; for other kinds the `&amp;&amp;` skips its check.
    /// </summary>
    async Task<ManagementCapabilities> CapabilitiesAsync(ManagementKind kind, ServerCallContext context)
    {
        var write = await CanEditAsync(kind);
        var patch = await AuthorizedAsync(kind, "update", context);
        var delete = await AuthorizedAsync(kind, "delete", context);
        var run = kind == ManagementKind.Environments && await AuthorizedAsync(kind, "update", context);
        return new ManagementCapabilities(write, patch, delete, run);
    }
}
