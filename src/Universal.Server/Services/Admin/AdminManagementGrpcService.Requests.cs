/*
 * Serves the list, get, options, save and delete calls of the admin management gRPC service,
 * branching on the requested ManagementKind. Every call first checks the caller's permission for
 * that kind through RequireAsync. List loads the models for a kind, maps each one to a
 * ManagementItem, then filters, sorts and pages the result in memory. GetOptions builds the
 * capability flags, choice lists and icon paths a client needs for a kind. Save and Delete do
 * their work inside writeGate.RunAsync, keyed by kind. Delete re-checks CanDelete and the expected
 * revision, then hands the model to the service that matches its runtime type.
 */
using System.Collections;
using System.Linq.Expressions;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using AppToken = PowerShellUniversal.AppToken;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Identity = PowerShellUniversal.Identity;
using Permission = PowerShellUniversal.Permission;
using PortalComponent = PowerShellUniversal.PortalComponent;
using PortalPage = PowerShellUniversal.PortalPage;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Role = PowerShellUniversal.Role;
using Script = PowerShellUniversal.Script;
using Trigger = PowerShellUniversal.Trigger;
using Vault = PowerShellUniversal.Vault;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService: ManagementService.ManagementServiceBase
{
public override async Task<ManagementPage> List(ManagementQuery request, ServerCallContext context)
{
await RequireAsync(request.Kind, "read", context);
// Page index must be zero or more, and page size must be from 1 to AdminGrpc.MaximumPageSize.
// Anything else is rejected before any data is loaded.
if (request.PageIndex < 0 || request.PageSize is < 1 or > AdminGrpc.MaximumPageSize) throw AdminGrpc.Invalid("RequiredFields");
var options = await CapabilitiesAsync(request.Kind, context);
// App tokens and permissions have their own listing paths and return here, so none of the generic
// filtering, sorting or paging below applies to them.
if (request.Kind == ManagementKind.AppTokens) return await ListAppTokensAsync(request, context, options);
if (request.Kind == ManagementKind.Permissions) return await ListPermissionsAsync(request, context, options);
// For cache entries the search text goes into the loader as well. The same text is applied again
// to the mapped rows further down.
IEnumerable<object> models = request.Kind == ManagementKind.Cache ? await CacheModelsAsync(context, request.Search) : Models(request.Kind);
// The group filter checks membership one computer at a time by model name, awaiting each check in
// turn before mapping.
if (request.Kind == ManagementKind.Computers && !string.IsNullOrWhiteSpace(request.Group))
{
var members = new List<object>();
foreach (var model in models)
{
if (await computers.ComputerInGroupAsync(ModelName(model), request.Group)) members.Add(model);
}
models = members;
}
// The server count is computed once for a computer listing and passed to every MapAsync call.
// Other kinds pass zero.
var servers = request.Kind == ManagementKind.Computers ? ServerCount() : 0;
var rows = new List<ManagementItem>();
foreach (var model in models)
{
// Cancellation is checked before each item is mapped, so a cancelled call stops partway through a
// long list.
context.CancellationToken.ThrowIfCancellationRequested();
rows.Add(await MapAsync(model, request.Kind, context, options, null, servers));
}
IEnumerable<ManagementItem> values = rows;
// Built-in roles are hidden unless the request asks for them.
if (request.Kind == ManagementKind.Roles && !request.DisplayBuiltIn) values = values.Where(item => !item.Role.BuiltIn);
// Only identities whose Roles collection contains the requested role name are kept.
if (request.Kind == ManagementKind.Identities && !string.IsNullOrWhiteSpace(request.Role)) values = values.Where(item => item.Identity.Roles.Contains(request.Role));
if (!string.IsNullOrWhiteSpace(request.Search))
values = values.Where(item => SearchValues(item).Any(value => value.Contains(request.Search, StringComparison.OrdinalIgnoreCase)));
if (!string.IsNullOrWhiteSpace(request.Sort))
{
// The sort key comes from SortValue for the requested column, and the list is ordered ascending or
// descending from it.
Func<ManagementItem, IComparable> key = item => SortValue(item, request.Sort);
values = request.Descending ? values.OrderByDescending(key) : values.OrderBy(key);
}
var sorted = values.ToArray();
// An out-of-range page index is clamped to the last page. For example, 45 rows at page size 20
// give a last index of 44 / 20 = 2, so a request for page 5 returns page 2. With no rows, (0 - 1)
// / 20 truncates to 0, so the index becomes 0.
var pageIndex = Math.Min(request.PageIndex, Math.Max(0, (sorted.Length - 1) / request.PageSize));
var page = new ManagementPage{TotalCount = sorted.Length, PageIndex = pageIndex};
// Skip and Take run on the clamped index, so the last page may hold fewer than PageSize items.
page.Items.Add(sorted.Skip(pageIndex * request.PageSize).Take(request.PageSize));
return page;
}
/// <summary>
/// Looks up one item with FindAsync and maps it with MapAsync's default options, after a read
/// permission check.
/// </summary>
public override async Task<ManagementItem> Get(ManagementReference request, ServerCallContext context)
{
await RequireAsync(request.Kind, "read", context);
return await MapAsync(await FindAsync(request, context), request.Kind, context);
}
/// <summary>
/// Builds the per-kind options: permission flags, a page size, choice lists for form fields, and an
/// icon path map.
/// </summary>
public override async Task<ManagementOptions> GetOptions(ManagementReference request, ServerCallContext context)
{
await RequireAsync(request.Kind, "read", context);
var result = new ManagementOptions
{
CanCreate = request.Kind is not (ManagementKind.Processes or ManagementKind.Cache) && await AuthorizedAsync(request.Kind, "create", context),
CanEdit = await CanEditAsync(request.Kind),
CanUpdate = await AuthorizedAsync(request.Kind, "update", context),
CanDelete = await AuthorizedAsync(request.Kind, "delete", context),
PageSize = 20,
CanPermissions = await permissions.IsAuthorized(context.GetHttpContext().User, "security.permissions/create"),
CanClearClaims = request.Kind == ManagementKind.Roles && await AuthorizedAsync(request.Kind, "update", context),
CanImportWindows = request.Kind == ManagementKind.Roles && OperatingSystem.IsWindows() && await AuthorizedAsync(request.Kind, "create", context)
};
// Portal kinds get extra options added by AddPortalOptionsAsync.
if (IsPortalKind(request.Kind)) await AddPortalOptionsAsync(result, request.Kind, context);
var identity = await identities.GetIdentityAsync();
if (!string.IsNullOrWhiteSpace(identity?.Settings))
{
// Settings that deserialize to null fall back to a default IdentitySettings.
var settings = JsonConvert.DeserializeObject<IdentitySettings>(identity.Settings) ?? new IdentitySettings();
// A stored page size is used only if it is 10, 20, 50 or 100. Any other value leaves the default
// of 20.
if (settings.PageSize is 10 or 20 or 50 or 100) result.PageSize = settings.PageSize;
result.HideLegacyAgentDeprecationWarning = settings.HideLegacyAgentDeprecationWarning;
}
if (request.Kind is ManagementKind.Identities or ManagementKind.Roles or ManagementKind.ApiDocumentation)
{
Add(result, "roles", database.Get<Role>().Select(item => item.Name));
}
if (request.Kind is ManagementKind.RateLimits or ManagementKind.ApiDocumentation)
{
var tabs = new List<string>();
// Each API tab is offered only if the caller has read permission on its matching operation.
foreach (var item in new (string Tab, string Operation)[] {("endpoints", "apis.endpoints"), ("docs", "apis.docs"), ("ratelimits", "platform.ratelimits")})
{
if (await permissions.IsAuthorized(context.GetHttpContext().User, $"{item.Operation}/read"))
tabs.Add(item.Tab);
}
var list = new ManagementChoiceList();
list.Values.Add(tabs);
result.Choices["api_tabs"] = list;
}
if (request.Kind == ManagementKind.AppTokens)
{
// First expects at least one Settings row in the table.
var settings = database.GetTable<Settings>().First();
result.EnhancedAppTokenSecurity = settings.EnhancedAppTokenSecurity;
// Zero means unset: the maximum lifetime becomes 5300 and the default becomes 30. The default is
// then clamped to between 1 and the maximum. For example, a stored default of 9000 with the
// maximum unset gives a maximum of 5300 and a default of 5300.
result.MaximumTokenLifetime = settings.MaximumTokenLifetime == 0 ? 5300 : settings.MaximumTokenLifetime;
result.DefaultTokenLifetime = Math.Clamp(settings.DefaultTokenLifetime == 0 ? 30 : settings.DefaultTokenLifetime, 1, result.MaximumTokenLifetime);
if (result.CanCreate)
{
Add(result, "roles", database.Get<Role>().Select(item => item.Name));
// Identities named System, or flagged as system, are left out of the identity choices.
Add(result, "identities", database.Get<Identity>().Where(item => item.Name != "System" && !item.System).Select(item => item.Name));
}
}
if (request.Kind == ManagementKind.Identities) Add(result, "vaults", secrets.GetVaults().Select(item => item.Name));
if (request.Kind == ManagementKind.Vaults) Add(result, "secret_variables", VaultSecretVariables(context).Select(item => item.Name));
if (request.Kind is ManagementKind.Environments or ManagementKind.Triggers)
{
var tabs = new List<string>();
foreach (var script in database.Get<Script>())
{
// A script is offered only if it has a full path and the caller can read its resource.
if (!string.IsNullOrWhiteSpace(script.FullPath) && await permissions.IsAuthorized(context.GetHttpContext().User, $"{script.Resource}/read")) tabs.Add(script.FullPath);
}
Add(result, "scripts", tabs);
}
if (request.Kind == ManagementKind.Triggers)
{
Add(result, "environments", database.Get<ExecutionEnvironment>().Select(item => item.Name));
Add(result, "dashboards", database.Get<Dashboard>().Select(item => item.Name));
Add(result, "variables", database.Get<PowerShellUniversal.Variable>().Where(item => item.Type != "PSCredential" && item.Type != "SecureString").Select(item => item.Name));
// Computer choices are server-type computers, plus two entries per computer group with " (All)"
// and " (Any)" suffixes.
Add(result,"computers", database.Get<Computer>().Where(item => item.Type == ComputerType.Server).Select(item => item.Name)
.Concat(database.Get<ComputerGroup>().SelectMany(item => new[] { item.Name + " (All)", item.Name + " (Any)" })));
}
if (request.Kind == ManagementKind.Environments)
{
// "*" is appended as an extra variable choice after every variable name.
Add(result, "variables", database.Get<PowerShellUniversal.Variable>().Select(item => item.Name).Append("*"));
Add(result, "credentials", database.Get<PowerShellUniversal.Variable>().Where(item => item.Type == "PSCredential").Select(item => item.Name));
var availability = await multiPwsh.GetAvailabilityAsync();
// If multi-version PowerShell is unavailable, its error is shown as a warning, or the
// MultiPwshExecutableMissing key when it gives no error.
if (!availability.IsAvailable) result.Warning = availability.Error ?? "MultiPwshExecutableMissing";
var versions = await multiPwsh.GetPowerShellVersionsAsync();
// Only isolated PowerShell versions are offered.
Add(result, "versions", versions.Where(item => item.Isolated).Select(item => item.Version));
}
if (request.Kind == ManagementKind.ComputerGroups)
{
// Tag choices combine standalone computer tags with the tags stored on each group. A group with
// null tags contributes nothing.
Add(result, "tags", database.Get<ComputerTag>().Select(item => item.Value)
.Concat(database.Get<ComputerGroup>().SelectMany(item => item.Tags ?? new List<string>())));
}
if (request.Kind == ManagementKind.PublishedFolders) Add(result, "roles", database.Get<Role>().Select(item => item.Name));
// Permission choices are loaded only when the caller can create or update permissions.
if (request.Kind == ManagementKind.Permissions && (result.CanCreate || result.CanUpdate)) await AddPermissionChoicesAsync(result, context);
if (request.Kind == ManagementKind.Middleware)
{
var list = new ManagementChoiceList();
list.Values.Add(Enum.GetNames<MiddlewareType>());
result.Choices["middleware_types"] = list;
}
// Every icon name in this list is resolved to its path through AdminMenuIcons.
foreach (var name in new[] { "plus-circle", "setting", "delete", "retweet", "search", "tags", "tag", "check-circle", "close", "lock", "ellipsis", "filter", "clear", "windows", "import", "reload", "user", "global", "book", "rocket", "desktop", "team", "edit", "code", "appstore-add", "copy", "info-circle", "question-circle", "database", "robot", "warning", "cloud-server", "upload", "folder", "file", "inbox", "plus-square", "group", "folder-open", "home", "unlock", "close-circle", "export", "exclamation-circle", "file-add", "download", "folder-add", "drag", "funnel-plot", "link", "eye", "block", "barcode", "interaction" })
result.Icons[name] = AdminMenuIcons.GetPath(name);
return result;
}
/// <summary>
/// Rejects a missing item, a processes or cache kind, or a missing resource. A blank resource id
/// means create and anything else means update, and each needs its own permission. Read-only kinds
/// are refused, and the save itself runs through writeGate for the kind.
/// </summary>
public override async Task<ManagementItem> Save(SaveManagementRequest request, ServerCallContext context)
{
var input = request.Item ?? throw AdminGrpc.Invalid("RequiredFields");
if (input.Kind is ManagementKind.Processes or ManagementKind.Cache || input.Resource == null) throw AdminGrpc.Invalid("RequiredFields");
var create = string.IsNullOrWhiteSpace(input.Resource.Id);
await RequireAsync(input.Kind, create ? "create" : "update", context);
if (!await CanEditAsync(input.Kind))
throw ReadOnly();
return await writeGate.RunAsync(input.Kind, () => SaveCoreAsync(request, context), context.CancellationToken);
}
public override async Task<DeleteResourceResponse> Delete(ManagementReference request, ServerCallContext context)
{
await RequireAsync(request.Kind, "delete", context);
return await writeGate.RunAsync(request.Kind, async () =>
{
// Lookup and mapping happen inside the gate callback, so the CanDelete and revision checks apply
// to the same model that is then deleted.
var model = await FindAsync(request, context);
var item = await MapAsync(model, request.Kind, context);
if (!item.CanDelete) throw ReadOnly();
// CheckRevision compares the item against the revision the client expects.
CheckRevision(item, request.ExpectedRevision);
switch (model)
{
case Computer value: await computers.DeleteAsync(value); break;
case ComputerGroup value: await computerGroups.DeleteAsync(value); break;
case PublishedFolder value: await publishedFolders.DeleteAsync(value); break;
case CacheItem value:
// A cache entry is removed under an auth scope created for the calling user. Its SecurityContextId
// is set from that scope before removal.
using (var scope = authCache.CreateContextScope(context.GetHttpContext().User))
{
value.SecurityContextId = scope.Context.Id;
cache.RemoveCacheData(value);
}
break;
case ExecutionEnvironment value: await environments.DeleteAsync(value); break;
case Tag value: await tags.DeleteAsync(value); break;
case Trigger value: await triggers.DeleteAsync(value); break;
case Role value: await roles.DeleteAsync(value); break;
case Identity value: await database.DeleteAsync(value); break;
// After a permission is deleted, cached claims are cleared.
case Permission value: await database.DeleteAsync(value); await publicClient.ClearCachedClaims(); break;
// App tokens are revoked through appTokens rather than deleted from the database.
case AppToken value: appTokens.Revoke(value); break;
case Vault value: await vaults.DeleteAsync(value); break;
case RateLimitRule value: await DeleteRateLimitAsync(value, context.CancellationToken); break;
case EndpointDocumentation value: await apiDocumentation.DeleteAsync(value); break;
case PortalPage value: await portalPages.DeleteAsync(value); break;
case PortalComponent value: await portalWidgets.DeleteAsync(value); break;
case PowerShellMiddleware value: await DeleteMiddlewareAsync(value); break;
// A model of any other type is rejected as invalid input.
default: throw AdminGrpc.Invalid("RequiredFields");
}
return new DeleteResourceResponse();
}, context.CancellationToken);
}
}
