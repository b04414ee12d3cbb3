/*
 * Turns a server-side model object into a gRPC ManagementItem. It starts from a generic id and
 * name, then picks a kind-specific payload by matching the object's runtime type, and last works
 * out the revision and the update, delete and restart flags. The flag logic reads ReadOnly,
 * SourceModule and the payload set by the switch, so it must run after the switch. Callers can
 * pass in capabilities, an app-token copy check and a server count; any that are left null are
 * looked up again on each call using the call context.
 */
using System.Globalization;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Humanizer;
using Microsoft.AspNetCore.Authentication;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Git;
using PowerShellUniversal.Security;
using PowerShellUniversal.Services;
using PowerShellUniversal.Utilities;
using static Daldevel.PowerShellUniversal.Admin.V1.ManagementService;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementServiceBase
{
    /// <summary>
    /// Builds one ManagementItem for the given model under the given kind. The optional arguments
    /// replace lookups that would otherwise be awaited or computed here. Only the app-token case
    /// uses canCopyAppToken, and only the Computer case uses serverCount.
    /// </summary>
    private async Task<Daldevel.PowerShellUniversal.Admin.V1.ManagementItem> MapAsync(
        object model, Daldevel.PowerShellUniversal.Admin.V1.ManagementKind kind,
        ServerCallContext context, ManagementCapabilities? capabilities = null,
        Func<AppToken, bool>? canCopyAppToken = null, int? serverCount = null)
    {
        // ModelId and ModelName give the default id and name. The Vault, ChildProcess, AppToken
        // and CacheItem cases overwrite them with their own identifying fields.
        var item = new Daldevel.PowerShellUniversal.Admin.V1.ManagementItem
        {
            Kind = kind,
            Resource = new()
            {
                Id = ModelId(model).ToString(CultureInfo.InvariantCulture),
                Name = ModelName(model)
            }
        };

        // A model whose type matches no case keeps only Kind and Resource. Its flags are still
        // computed below, with ReadOnly left false.
        switch (model)
        {
            // Portal pages, widgets and resources are filled by their own helpers, which may set
            // ReadOnly and SourceModule used later.
            case PortalPage page:
                MapPortalPage(item, page);
                break;
            case PortalComponent widget:
                MapPortalWidget(item, widget);
                break;
            case PortalResource resource:
                MapPortalResource(item, resource);
                break;
            case Vault vault:
                // Vaults are addressed by Name rather than the numeric model id.
                item.Resource.Id = vault.Name;
                item.Description = vault.Description ?? "";
                // Only vaults whose Type is AzureKeyVault, compared case-insensitively, can be
                // edited. For example, Type "azurekeyvault" with ReadOnly false gives ReadOnly
                // false, while any other type gives true.
                item.ReadOnly = vault.ReadOnly || !string.Equals(vault.Type, "AzureKeyVault", StringComparison.OrdinalIgnoreCase);
                item.SourceModule = vault.SourceModule ?? "";
                // HasClientSecretReference is set whenever a secret variable name is configured.
                // ClientSecretVariable is filled in only when that name matches one of the
                // variables returned by VaultSecretVariables for this context, and is empty
                // otherwise.
                item.Vault = new()
                {
                    Type = vault.Type ?? "",
                    ModuleName = vault.ModuleName ?? "",
                    VaultUri = vault.VaultUri ?? "",
                    AuthenticationType = vault.AuthenticationType.ToString(),
                    TenantId = vault.TenantId ?? "",
                    ClientId = vault.ClientId ?? "",
                    ManagedIdentityClientId = vault.ManagedIdentityClientId ?? "",
                    HasClientSecretReference = !string.IsNullOrWhiteSpace(vault.ClientSecretVariable),
                    ClientSecretVariable = VaultSecretVariables(context).Any(variable => variable.Name == vault.ClientSecretVariable)
                        ? vault.ClientSecretVariable ?? ""
                        : ""
                };
                break;
            case ExecutionEnvironment environment:
                item.Description = environment.Description ?? "";
                item.ReadOnly = environment.ReadOnly;
                item.SourceModule = environment.SourceModule ?? "";
                item.Environment = new()
                {
                    Version = environment.Version ?? "",
                    Path = environment.Path ?? "",
                    Arguments = environment.Arguments ?? "",
                    Type = environment.Type.ToString(),
                    PowershellVersion = environment.PowerShellVersion ?? "",
                    Virtual = environment.Virtual,
                    Minimal = environment.Minimal,
                    Disabled = environment.Disabled,
                    ContainerImageUrl = environment.ContainerImageUrl ?? "",
                    ContainerImageTag = environment.ContainerImageTag ?? "",
                    ContainerPull = environment.ContainerPull,
                    DisableImplicitWinCompat = environment.DisableImplicitWinCompat,
                    MaxRunspaces = environment.MaxRunspaces,
                    SaturationThreshold = environment.RunspaceSaturationWarningThresholdPercent,
                    SaturationDuration = environment.RunspaceSaturationWarningDurationSeconds,
                    MaxVirtualMemory = environment.MaxVirtualMemory,
                    PersistentRunspace = environment.PersistentRunspace,
                    ProcessStartupScript = environment.ProcessStartupScript ?? "",
                    Credential = environment.Credential ?? "",
                    Verb = environment.Verb ?? "",
                    RecycleSchedule = environment.RecycleSchedule ?? ""
                };
                // Null model collections are replaced with empty ones, so the repeated fields stay
                // empty rather than throwing on Add.
                item.Environment.Modules.Add(environment.Modules ?? []);
                item.Environment.Variables.Add(environment.Variables ?? []);
                item.Environment.ModulePaths.Add(environment.PSModulePath ?? []);
                item.Environment.StartupScripts.Add(environment.StartupScript ?? []);
                break;
            case Tag tag:
                item.Description = tag.Description ?? "";
                item.ReadOnly = tag.ReadOnly;
                item.SourceModule = tag.SourceModule ?? "";
                // When the tag has no icon, IconPath falls back to the "tag" icon, so the field
                // always has a path to show.
                item.Tag = new()
                {
                    Color = tag.Color ?? "",
                    FontColor = tag.FontColor ?? "",
                    Icon = tag.Icon ?? "",
                    IconPath = AdminMenuIcons.GetPath(string.IsNullOrWhiteSpace(tag.Icon) ? "tag" : tag.Icon),
                    DisplayInPortal = tag.DisplayInPortal
                };
                item.Tag.Roles.Add(tag.Role ?? []);
                break;
            case Trigger trigger:
                item.ReadOnly = trigger.ReadOnly;
                item.SourceModule = trigger.SourceModule ?? "";
                item.Trigger = new()
                {
                    EventType = trigger.EventType.ToString(),
                    Script = trigger.TriggerScript ?? "",
                    Environment = trigger.Environment ?? "",
                    Computer = trigger.Computer ?? "",
                    Dashboard = trigger.Dashboard ?? "",
                    Delay = trigger.Delay,
                    ArchiveJobAfterCompletion = trigger.ArchiveJobAfterCompletion
                };
                // Script paths come from the trigger's own GetScriptPaths, separate from the
                // single Script field above.
                item.Trigger.Scripts.Add(trigger.GetScriptPaths());
                // SecureString parameters that are not variables never expose their value. Value
                // is "" and HasStoredValue says whether a non-blank Value exists. For example,
                // Type System.Security.SecureString, Variable false, Value "x" gives Value "" and
                // HasStoredValue true. Any other parameter gets StringValue, then DisplayValue,
                // then "".
                item.Trigger.Parameters.Add((trigger.Parameters ?? []).Select(parameter => new Daldevel.PowerShellUniversal.Admin.V1.ManagementParameter
                {
                    Name = parameter.Name ?? "",
                    Value = parameter.Type != "System.Security.SecureString" || parameter.Variable ? parameter.StringValue ?? parameter.DisplayValue ?? "" : "",
                    Variable = parameter.Variable,
                    Type = parameter.Type ?? "",
                    HasStoredValue = parameter.Type == "System.Security.SecureString" && !parameter.Variable && !string.IsNullOrWhiteSpace(parameter.Value)
                }));
                break;
            case Role role:
                item.Description = role.Description ?? "";
                item.ReadOnly = role.ReadOnly;
                item.SourceModule = role.SourceModule ?? "";
                item.Role = new()
                {
                    ClaimType = role.ClaimType ?? "",
                    ClaimValue = role.ClaimValue ?? "",
                    DefaultRoute = role.DefaultRoute ?? "",
                    Priority = role.Priority,
                    BuiltIn = role.BuiltIn,
                    Module = role.Module ?? "",
                    Policy = role.Policy ?? ""
                };
                // Permissions and child roles are copied as-is, with null treated as empty.
                item.Role.Permissions.Add(role.Permissions ?? []);
                item.Role.ChildRoles.Add(role.ChildRoles ?? []);
                break;
            case Identity identity:
                item.Identity = new()
                {
                    LocalAccount = identity.LocalAccount,
                    Vault = identity.CredentialVault ?? ""
                };
                // Blank role names are dropped, so an identity whose role list is [" ", "Admin"]
                // reports only Admin.
                item.Identity.Roles.Add((identity.Roles ?? []).Where(role => !string.IsNullOrWhiteSpace(role)));
                break;
            case Permission permission:
                MapPermission(item, permission);
                break;
            case ChildProcess process:
                // Child processes are named by their process name and are always read-only, so
                // both update and delete end up false.
                item.Resource.Name = process.ProcessName ?? "";
                item.Description = process.Description ?? "";
                item.ReadOnly = true;
                // DisplayMemory is Humanizer's readable byte size of Memory. The raw byte count is
                // kept alongside it.
                item.Process = new()
                {
                    Computer = process.Computer ?? "",
                    ProcessId = process.ProcessId,
                    Environment = process.Environment ?? "",
                    Arguments = process.ProcessArgs ?? "",
                    User = process.ProcessUser ?? "",
                    Memory = process.Memory,
                    DisplayMemory = process.Memory.Bytes().ToString()
                };
                break;
            case AppToken appToken:
                // The token is shown under its identity's name, or an empty name when no identity
                // is attached.
                item.Resource.Name = appToken.Identity?.Name ?? "";
                item.Description = appToken.Description ?? "";
                // LastUsed stays unset when the token has never been used. CanCopy uses the
                // supplied delegate, or else awaits an authorization check for the current call.
                item.AppToken = new()
                {
                    Created = AdminGrpc.Timestamp(appToken.Created),
                    Expiration = AdminGrpc.Timestamp(appToken.Expiration),
                    Revoked = appToken.Revoked,
                    RevokedDate = AdminGrpc.Timestamp(appToken.RevokedDate),
                    LastUsed = appToken.LastUsed is { } lastUsed ? AdminGrpc.Timestamp(lastUsed) : null,
                    Role = appToken.Role ?? "",
                    CanCopy = (canCopyAppToken ?? await GetAppTokenCopyAuthorizationAsync(context))(appToken)
                };
                break;
            case Computer computer:
                // Computers carry no ReadOnly or SourceModule. Their edit flags are set by the
                // Computer branch after the switch.
                item.Computer = new()
                {
                    Version = computer.Version ?? "",
                    Type = computer.Type.ToString(),
                    Status = computer.Status.ToString(),
                    Heartbeat = AdminGrpc.Timestamp(computer.HeartBeat),
                    GitSettings = computer.GitSettings ?? "",
                    GitBranch = computer.GitBranch ?? "",
                    Maintenance = computer.Maintenance,
                    ReadOnlyNode = computer.ReadOnly
                };
                // Every computer tag is copied with its id and Static flag. Null name or value
                // becomes "".
                item.Computer.Tags.Add((computer.Tags ?? []).Select(tag => new Daldevel.PowerShellUniversal.Admin.V1.ComputerTagSettings
                {
                    Id = tag.Id,
                    Name = tag.Name ?? "",
                    Value = tag.Value ?? "",
                    Static = tag.Static
                }));
                break;
            case ComputerGroup group:
                item.Description = group.Description ?? "";
                item.ReadOnly = group.ReadOnly;
                item.SourceModule = group.SourceModule ?? "";
                item.ComputerGroup = new();
                // Blank tag entries are filtered out before copying.
                item.ComputerGroup.Tags.Add((group.Tags ?? []).Where(tag => !string.IsNullOrWhiteSpace(tag)));
                break;
            case PublishedFolder folder:
                item.ReadOnly = folder.ReadOnly;
                item.SourceModule = folder.SourceModule ?? "";
                item.PublishedFolder = new()
                {
                    Path = folder.Path ?? "",
                    RequestPath = folder.RequestPath ?? "",
                    Authentication = folder.Authentication
                };
                // Blank default documents and role names are filtered out, so whitespace entries
                // never reach the client.
                item.PublishedFolder.DefaultDocuments.Add((folder.DefaultDocument ?? []).Where(entry => !string.IsNullOrWhiteSpace(entry)));
                item.PublishedFolder.Roles.Add((folder.Role ?? []).Where(role => !string.IsNullOrWhiteSpace(role)));
                break;
            case CacheItem cache:
                // Cache entries are identified by their key, and a null key gives an empty id.
                item.Resource.Id = cache.Key ?? "";
                // The three expiration values are passed on as strings. Created, Updated and
                // LastRead go through CacheTimestamp.
                item.Cache = new()
                {
                    Size = cache.Size,
                    DisplaySize = cache.Size.Bytes().ToString(),
                    Persist = cache.Persist,
                    Created = CacheTimestamp(cache.Created),
                    Updated = CacheTimestamp(cache.Updated),
                    LastRead = CacheTimestamp(cache.LastRead),
                    Expiration = cache.AbsoluteExpiration ?? "",
                    SlidingExpiration = cache.SlidingExpiration ?? "",
                    RelativeExpiration = cache.AbsoluteExpirationRelativeToNow ?? ""
                };
                break;
            case RateLimitRule rateLimit:
                item.ReadOnly = rateLimit.ReadOnly;
                item.SourceModule = rateLimit.SourceModule ?? "";
                // The rate-limit payload is built entirely by RateLimitSettings.
                item.RateLimit = RateLimitSettings(rateLimit);
                break;
            case EndpointDocumentation documentation:
                item.Description = documentation.Description ?? "";
                item.ReadOnly = documentation.ReadOnly;
                item.SourceModule = documentation.SourceModule ?? "";
                // The API documentation payload is built by ApiDocumentationSettings, after
                // description, read-only state and source module are copied here.
                item.ApiDocumentation = ApiDocumentationSettings(documentation);
                break;
            case PowerShellMiddleware middleware:
                // Middleware has no separate description, so its type name is used as one.
                item.Description = middleware.Type.ToString();
                item.ReadOnly = middleware.ReadOnly;
                item.SourceModule = middleware.SourceModule ?? "";
                item.Middleware = new()
                {
                    Type = middleware.Type.ToString(),
                    Order = middleware.Order,
                    Timeout = middleware.Timeout,
                    ScriptBlock = middleware.ScriptBlock ?? ""
                };
                break;
        }

        // Revision receives the fully mapped item, so it runs after the switch has filled the
        // payload and overrides.
        item.Resource.Revision = Revision(model, item);
        // Supplied capabilities win. Otherwise they are fetched for this kind and call context.
        var ambientCapabilities = capabilities ?? await CapabilitiesAsync(kind, context);
        // Editing needs both a writable model and the caller's Editable capability. Update and
        // delete build on this value.
        var modelEditable = !item.ReadOnly && ambientCapabilities.Editable;
        // Portal items that come from a module are locked even when not marked read-only.
        if (IsPortalKind(kind) && !string.IsNullOrWhiteSpace(item.SourceModule))
        {
            modelEditable = false;
        }
        // Update also needs the Update capability. The app-token, computer and cache branches
        // below may override it.
        item.CanUpdate = modelEditable && ambientCapabilities.Update;
        // Built-in roles are never deletable. Using != true treats non-role
        // items, where Role is null, as not built-in.
        item.CanDelete = modelEditable && item.Role?.BuiltIn != true && ambientCapabilities.Delete;
        // App tokens can never be updated, and once revoked they can no longer be deleted.
        if (item.AppToken != null)
        {
            item.CanUpdate = false;
            item.CanDelete &= !item.AppToken.Revoked;
        }

        // Computers ignore modelEditable entirely. Update follows only the capability, and delete
        // also needs the computer's own CanDelete check against the server count, computed here
        // when none was supplied.
        if (model is Computer mappedComputer)
        {
            item.CanUpdate = ambientCapabilities.Update;
            item.CanDelete = ambientCapabilities.Delete && mappedComputer.CanDelete(serverCount ?? ServerCount());
        }
        // Cache items are never updatable, whether found by payload or by kind. Delete is turned
        // off only when the requested kind is Cache, so a cache payload under another kind keeps
        // its delete flag.
        if (item.Cache != null || kind == Daldevel.PowerShellUniversal.Admin.V1.ManagementKind.Cache)
        {
            item.CanUpdate = false;
            if (kind == Daldevel.PowerShellUniversal.Admin.V1.ManagementKind.Cache)
            {
                item.CanDelete = false;
            }
        }
        // Restart follows the capability alone, whatever the model's state.
        item.CanRestart = ambientCapabilities.Restart;
        return item;
    }
}
