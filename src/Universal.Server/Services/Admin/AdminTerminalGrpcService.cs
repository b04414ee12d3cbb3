/*
 * Exposes terminal administration over gRPC: saving and deleting terminal definitions, listing,
 * starting and changing the state of terminal instances, and interactive sessions (open, history,
 * execute, complete) on instances or on the per-administrator "admin" terminal. Every public call
 * first passes an authorization helper (RequireAsync, or RequireSessionAsync for session calls),
 * which checks cancellation and then permissions; RequireAsync also checks licence and feature.
 * Writes to definitions are serialized through the shared gates.Mutations gate and guarded by a
 * SHA-256 revision the client must echo back. Session work is serialized per key by gates.Session.
 * OpenAsync nests the "state:" gate, which SetInstanceState also takes, inside the plain session
 * gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;

namespace Universal.Server.Services.Admin;

/// <summary>
/// All dependencies come in through the primary constructor. The only cross-call state the class
/// relies on is the injected AdminTerminalGates; the static Fields set is read-only.
/// </summary>
internal sealed class AdminTerminalGrpcService(
    IDatabase database,
    IModelService<PowerShellUniversal.Terminal> models,
    ITerminalManager terminals,
    UniversalAutomation.IIdentityService identities,
    PowerShellUniversal.Services.IPermissionHandler permissions,
    IFeaturesService features,
    UniversalAutomation.Common.Interfaces.ILicenseService license,
    IConfigurationService configuration,
    UniversalAutomation.IGitSyncService gitSync,
    IGitSettingsService gitSettings,
    INodeNameService nodeName,
    AdminTerminalGates gates) : Daldevel.PowerShellUniversal.Admin.V1.TerminalAdministrationService.TerminalAdministrationServiceBase
{
    /// <summary>
    /// The update-mask paths SaveDefinition accepts. Any other path in a mask rejects the whole
    /// request with Terminal.InvalidMask, even on create.
    /// </summary>
    private static readonly HashSet<string> Fields = new()
    {
        "name", "description", "environment", "credential", "roles", "keep_history", "idle_timeout"
    };

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalOptions> GetOptions(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        // Only read access is required to get the options. Each Can* flag is then evaluated on its
        // own, so a caller may receive CanCreate false and CanUpdate true.
        await RequireAsync("read", context);
        return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalOptions
        {
            CanCreate = await AuthorizedAsync("create", context),
            CanUpdate = await AuthorizedAsync("update", context),
            CanDelete = await AuthorizedAsync("delete", context),
            CanExecute = await AuthorizedAsync("execute", context),
            CanEdit = await EditableAsync(),
            Environments =
            {
                database.Get<PowerShellUniversal.ExecutionEnvironment>().Where(item => !item.Disabled).Select(item => item.Name).Where(name => !string.IsNullOrWhiteSpace(name))
            },
            Credentials =
            {
                database.Get<PowerShellUniversal.Variable>().Where(item => item.Type == "PSCredential" && !item.DisableRunAsSupport && AllowedRoles(item.Roles, context)).Select(item => item.Name)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
            },
            Roles = { database.Get<PowerShellUniversal.Role>().Select(item => item.Name).Where(name => !string.IsNullOrWhiteSpace(name)) }
        };
    }

    /// <summary>
    /// Definitions whose roles the caller does not hold are removed before paging, so TotalCount
    /// counts only visible ones. Ordering by name, then Id, keeps pages stable when names repeat.
    /// </summary>
    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalDefinitions> ListDefinitions(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        await RequireAsync("read", context);
        var items = (await models.GetAll()).Where(item => AllowedRoles(item.Roles, context)).OrderBy(item => item.Name).ThenBy(item => item.Id).ToArray();
        // Paging runs in memory over the filtered array. For example, 25 items with skip 20 and
        // take 10 yield 5 items and an empty continuation token.
        var (skip, take) = AdminGrpc.Page(request.Page);
        return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalDefinitions
        { Items = { items.Skip(skip).Take(take).Select(Project) }, Page = Page(skip, take, items.Length) };
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalDefinition> SaveDefinition(
        Daldevel.PowerShellUniversal.Admin.V1.SaveTerminalDefinitionRequest request, ServerCallContext context)
    {
        // A blank Id means create. That choice picks both the permission ("create" or "update")
        // and how the mask is applied below.
        var input = request.Definition ?? throw AdminGrpc.Invalid("Terminal.Required");
        var create = string.IsNullOrWhiteSpace(input.Id);
        await RequireAsync(create ? "create" : "update", context);
        if (!await EditableAsync()) throw Precondition("Terminal.ConsoleReadOnly");
        // An update must carry a non-empty mask. A create may omit it, and every field is then
        // taken from the input; a mask sent on create is only checked for unknown paths.
        if ((request.UpdateMask?.Paths.Any(field => !Fields.Contains(field)) ?? false) ||
            !create && !(request.UpdateMask?.Paths.Count > 0))
            throw AdminGrpc.Invalid("Terminal.InvalidMask");
        // The mutation gate is held from loading the current row through the write. This keeps the
        // revision check, the duplicate-name check and the save from interleaving with other saves
        // or deletes made through this service.
        await gates.Mutations.WaitAsync(context.CancellationToken);
        try
        {
            // A new Terminal starts blank, so the read-only check passes for creates. An existing
            // one must be found by its parsed Id or NotFound is thrown.
            var current = create ? new PowerShellUniversal.Terminal() : await DefinitionAsync(input.Id);
            if (current.ReadOnly || !string.IsNullOrWhiteSpace(current.SourceModule)) throw Precondition("Terminal.ReadOnly");
            if (!create) CheckRevision(current, request.ExpectedRevision);
            // Copies every stored property so that fields outside the mask keep their values. Role
            // is copied with ToList, so edits to item never touch current's list.
            var item = new PowerShellUniversal.Terminal
            {
                Id = current.Id,
                Name = current.Name,
                Description = current.Description,
                Environment = current.Environment,
                Credential = current.Credential,
                Role = current.Role?.ToList(),
                KeepHistory = current.KeepHistory,
                IdleTimeout = current.IdleTimeout,
                Module = current.Module,
                Command = current.Command,
                SourceModule = current.SourceModule,
                SourceModuleBase = current.SourceModuleBase,
                ReadOnly = current.ReadOnly
            };
            // The name is trimmed before validation. For example, "  Ops  " is stored as "Ops" and
            // must then be unique.
            if (create || request.UpdateMask.Paths.Contains("name")) item.Name = input.Name.Trim();
            if (create || request.UpdateMask.Paths.Contains("description")) item.Description = input.Description;
            if (create || request.UpdateMask.Paths.Contains("environment")) item.Environment = EmptyToNull(input.Environment);
            if (create || request.UpdateMask.Paths.Contains("credential")) item.Credential = EmptyToNull(input.Credential);
            if (create || request.UpdateMask.Paths.Contains("roles")) item.Role = input.Roles.ToList();
            if (create || request.UpdateMask.Paths.Contains("keep_history")) item.KeepHistory = input.KeepHistory;
            if (create || request.UpdateMask.Paths.Contains("idle_timeout")) item.IdleTimeout = input.IdleTimeout;
            // After merging, the name must be non-blank and at most 256 characters, and
            // IdleTimeout must not be negative. These rules apply to masked and unmasked values
            // alike.
            if (string.IsNullOrWhiteSpace(item.Name) || item.Name!.Length > 256 || item.IdleTimeout < 0) throw AdminGrpc.Invalid("Terminal.InvalidProperties");
            var others = await models.GetAll();
            // Names are compared case-insensitively against every other definition, skipping the
            // one with the same Id. Renaming "ops" to "OPS" on the same row is therefore allowed.
            if (others.Any(other => other.Id != item.Id && string.Equals(other.Name, item.Name, StringComparison.OrdinalIgnoreCase))) throw new RpcException(new Status(StatusCode.AlreadyExists, "Terminal.DuplicateName"));
            // Environment and credential are only validated when this request sets them. A stored
            // value that has since been disabled does not block edits to other fields.
            if ((create || request.UpdateMask.Paths.Contains("environment")) && item.Environment is not null &&
                !database.Get<PowerShellUniversal.ExecutionEnvironment>().Any(environment => !environment.Disabled && environment.Name == item.Environment))
                throw AdminGrpc.Invalid("Terminal.InvalidEnvironment");
            // A credential that is missing, is not a PSCredential, has run-as disabled or is
            // outside the caller's roles gives PermissionDenied. The caller cannot tell these
            // cases apart.
            if ((create || request.UpdateMask.Paths.Contains("credential")) && item.Credential is not null &&
                !database.Get<PowerShellUniversal.Variable>().Any(variable => variable.Name == item.Credential && variable.Type == "PSCredential" &&
                    !variable.DisableRunAsSupport && AllowedRoles(variable.Roles, context)))
                throw Denied();
            // Every listed role must match an existing role name exactly. A null role list counts
            // as empty and passes.
            if ((create || request.UpdateMask.Paths.Contains("roles")) && (item.Role ?? new List<string>()).Any(role => !database.Get<PowerShellUniversal.Role>().Any(known => known.Name == role)))
                throw AdminGrpc.Invalid("Terminal.InvalidRoles");
            if (create) await models.CreateAsync(item);
            else await models.UpdateAsync(item);
            // The saved row is read back by Name rather than Id. Project computes a fresh
            // revision, which the client needs for its next update or delete.
            return Project(await database.GetTable<PowerShellUniversal.Terminal>().FirstOrDefaultAsync(value => value.Name == item.Name) ?? throw AdminGrpc.NotFound("Terminal"));
        }
        finally { gates.Mutations.Release(); }
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalAcknowledgement> DeleteDefinition(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        // Delete applies the same editability, read-only and module-source rules as save. It also
        // requires a non-blank matching revision, under the same mutation gate.
        await RequireAsync("delete", context);
        if (!await EditableAsync()) throw Precondition("Terminal.ConsoleReadOnly");
        await gates.Mutations.WaitAsync(context.CancellationToken);
        try
        {
            var item = await DefinitionAsync(request.Id);
            if (item.ReadOnly || !string.IsNullOrWhiteSpace(item.SourceModule)) throw Precondition("Terminal.ReadOnly");
            CheckRevision(item, request.Revision);
            await models.DeleteAsync(item);
        }
        finally { gates.Mutations.Release(); }
        return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalAcknowledgement();
    }
    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstances> ListInstances(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        await RequireAsync("read", context);
        var identity = await IdentityAsync();
        // Archived instances are excluded in the query, while the owner-or-administrator filter
        // runs in memory after ToList. Results are listed newest StartTime first.
        var items = database.GetTable<PowerShellUniversal.TerminalInstance>().Include(item => item.Identity).Where(item => !item.Archived).ToList().Where(item => IsAdmin(context) || item.Identity?.Id == identity.Id).OrderByDescending(item => item.StartTime).ToArray();
        var (skip, take) = AdminGrpc.Page(request.Page);
        return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstances
        { Items = { items.Skip(skip).Take(take).Select(item => Project(item, identity)) }, Page = Page(skip, take, items.Length) };
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstance> StartInstance(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        // Starting an instance needs the "execute" permission and membership in one of the
        // definition's roles. The instance is started under the caller's identity, which makes the
        // caller its owner.
        await RequireAsync("execute", context);
        var definition = await DefinitionAsync(request.Id);
        if (!AllowedRoles(definition.Roles, context)) throw Denied();
        var identity = await IdentityAsync();
        var instance = await terminals.StartAsync(definition, identity);
        return Project(instance, identity);
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstance> GetInstance(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        await RequireAsync("read", context);
        var identity = await IdentityAsync();
        var instance = await InstanceAsync(request.Id);
        // Only the owner or an Administrator may view an instance.
        if (instance.Identity?.Id != identity.Id && !IsAdmin(context)) throw Denied();
        return Project(instance, identity);
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalAcknowledgement> SetInstanceState(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        // The action decides the permission: idle needs execute, while stop and archive need
        // delete. Any other action fails with InvalidArgument before any lookup or gate.
        await RequireAsync(request.Action switch { "idle" => "execute", "stop" or "archive" => "delete", _ => throw AdminGrpc.Invalid("Terminal.InvalidAction") }, context);
        var identity = await IdentityAsync();
        // This uses the same "state:" key that OpenAsync takes. State changes therefore cannot
        // overlap with a session open updating the same instance's status.
        var gate = gates.Session($"state:{SessionKey(request.Id, identity)}");
        await gate.WaitAsync(context.CancellationToken);
        try
        {
            var instance = await InstanceAsync(request.Id);
            // Idle and stop are allowed only for the owner, even for Administrators. Archive is
            // allowed for the owner or an Administrator.
            if (instance.Identity?.Id != identity.Id && (request.Action is "idle" or "stop" || !IsAdmin(context))) throw Denied();
            if (request.Action == "idle")
            {
                // Idling a terminated instance is a silent no-op rather than an error.
                if (instance.Status != PowerShellUniversal.TerminalStatus.Terminated) terminals.Idle(instance);
            }
            else if (request.Action == "stop")
            {
                // Only a Connected instance can be stopped. Any other status fails with
                // Terminal.InvalidAction.
                if (instance.Status != TerminalStatus.Connected) throw Precondition("Terminal.InvalidAction");
                terminals.Stop(instance);
            }
            else
            {
                // Only terminated instances can be archived. Only the Archived column is written,
                // and afterwards the instance drops out of ListInstances.
                if (instance.Status != PowerShellUniversal.TerminalStatus.Terminated) throw Precondition("Terminal.MustBeTerminated");
                instance.Archived = true;
                await database.GetTable<PowerShellUniversal.TerminalInstance>().UpdateAsync(instance, item => item.Archived);
            }
            return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalAcknowledgement();
        }
        finally { gate.Release(); }
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalSession> OpenSession(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        // Authorization runs before the session gate is taken, so rejected callers never wait on a
        // busy session.
        var identity = await RequireSessionAsync(request.Id, context);
        var gate = gates.Session(SessionKey(request.Id, identity));
        await gate.WaitAsync(context.CancellationToken);
        try { return await OpenAsync(request.Id, identity, context.CancellationToken); }
        finally { gate.Release(); }
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalSession> ResetAdmin(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        var identity = await RequireSessionAsync("admin", context);
        var gate = gates.Session(SessionKey("admin", identity));
        await gate.WaitAsync(context.CancellationToken);
        // Reset and reopen happen under one hold of the admin gate. Commands from the same
        // administrator cannot run between them.
        try { await terminals.ResetAdminTerminalAsync(identity); return await OpenAsync("admin", identity, context.CancellationToken); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Callers are expected to hold the plain session gate for id. For instances, this method
    /// additionally takes the "state:" gate, always in that order.
    /// </summary>
    private async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalSession> OpenAsync(string id, Identity identity, CancellationToken cancellationToken)
    {
        if (id == "admin")
        {
            // The admin terminal is started (or reused) for this identity. Its prompt and at most
            // the last 500 history entries are returned with input always enabled.
            await terminals.StartAdminTerminalAsync(identity);
            return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalSession
            {
                InputEnabled = true,
                Prompt = await terminals.GetAdminTerminalPromptAsync(identity),
                CommandHistory = { (await terminals.GetAdminTerminalCommandHistoryAsync(identity)).TakeLast(500) }
            };
        }
        var stateGate = gates.Session($"state:{SessionKey(id, identity)}");
        await stateGate.WaitAsync(cancellationToken);
        PowerShellUniversal.TerminalInstance instance;
        bool active;
        try
        {
            instance = await InstanceAsync(id);
            active = instance.Status != TerminalStatus.Terminated;
            // A session that is still alive is marked Connected with a fresh idle time when it is
            // opened. A terminated one is left as is and returned read-only (input disabled, empty
            // prompt).
            if (active)
            {
                instance.Status = TerminalStatus.Connected;
                instance.IdleTime = DateTime.UtcNow;
                await database.GetTable<PowerShellUniversal.TerminalInstance>().UpdateAsync(instance);
            }
        }
        finally { stateGate.Release(); }
        // Prompt and history are fetched after the state gate is released. Only the status update
        // is covered by it.
        return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalSession
        {
            Instance = Project(instance, identity),
            InputEnabled = active,
            Prompt = active ? await terminals.GetPromptAsync(instance) : "",
            CommandHistory = { (await terminals.GetCommandHistoryAsync(instance)).TakeLast(500) }
        };
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryPage> ReadHistory(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        // The same paging applies to both branches: the admin terminal's output lines and an
        // instance's stored history rows.
        var page = AdminGrpc.Page(request.Page);
        int skip = page.Item1, take = page.Item2;
        if (request.Id == "admin")
        {
            // For the admin terminal, access rests on the Administrator role checked by
            // RequireSessionAsync, and entries carry output only.
            var session = await RequireSessionAsync(request.Id, context);
            var lines = (await terminals.GetAdminTerminalHistoryAsync(session)).ToArray();
            return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryPage
            { Items = { lines.Skip(skip).Take(take).Select(line => new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryEntry { Output = line }) }, Page = Page(skip, take, lines.Length) };
        }
        // Reading instance history needs only "read" plus ownership or the Administrator role, not
        // "execute". Rows are loaded in full, ordered by Id, then paged.
        await RequireAsync("read", context);
        var instance = await InstanceAsync(request.Id);
        var identity = await IdentityAsync();
        if (instance.Identity?.Id != identity.Id && !IsAdmin(context)) throw Denied();
        var items = database.GetTable<PowerShellUniversal.TerminalHistory>().Where(item => item.TerminalInstance.Id == instance.Id).ToList().OrderBy(item => item.Id).ToArray();
        return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryPage
        { Items = { items.Skip(skip).Take(take).Select(item => new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalHistoryEntry { Input = item.Input ?? "", Output = item.Output ?? "" }) }, Page = Page(skip, take, items.Length) };
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCommandResult> ExecuteCommand(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        var identity = await RequireSessionAsync(request.Id, context);
        // The command must be non-blank and at most 1,048,576 characters. This is checked before
        // the session gate, so oversized input never queues.
        if (string.IsNullOrWhiteSpace(request.Command) || request.Command.Length > 1_048_576) throw AdminGrpc.Invalid("Terminal.InvalidCommand");
        var gate = gates.Session(SessionKey(request.Id, identity));
        await gate.WaitAsync(context.CancellationToken);
        try
        {
            if (request.Id == "admin") return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCommandResult { Output = await terminals.ExecuteAdminTerminalCommandAsync(identity, request.Command), Prompt = await terminals.GetAdminTerminalPromptAsync(identity) };
            // Archived or terminated instances are rejected. IdleTime is refreshed before the
            // command runs, and only that column is written.
            var instance = await ActiveInstanceAsync(request.Id);
            instance.IdleTime = DateTime.UtcNow;
            await database.GetTable<PowerShellUniversal.TerminalInstance>().UpdateAsync(instance, item => item.IdleTime);
            // The prompt is read after execution, so it reflects the session's state once the
            // command has finished.
            return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCommandResult { Output = await terminals.ExecuteCommandAsync(instance, request.Command), Prompt = await terminals.GetPromptAsync(instance) };
        }
        finally { gate.Release(); }
    }

    public override async Task<Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCompletion> CompleteCommand(
        Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalRequest request, ServerCallContext context)
    {
        var identity = await RequireSessionAsync(request.Id, context);
        // The cursor must lie within 0 and Command.Length inclusive. For example, "Get-Ch" accepts
        // cursor 6 but rejects 7. An empty command is allowed here, unlike ExecuteCommand.
        if (request.Command.Length > 1_048_576 || request.CursorPosition < 0 || request.CursorPosition > request.Command.Length) throw AdminGrpc.Invalid("Terminal.InvalidCursor");
        var gate = gates.Session(SessionKey(request.Id, identity));
        await gate.WaitAsync(context.CancellationToken);
        try
        {
            var completion = request.Id == "admin"
                ? await terminals.CompleteAdminTerminalCommandAsync(identity, request.Command, request.CursorPosition)
                : await terminals.CompleteCommandAsync(await ActiveInstanceAsync(request.Id), request.Command, request.CursorPosition);
            return new Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalCompletion
            { ReplacementIndex = completion.ReplacementIndex, ReplacementLength = completion.ReplacementLength, Candidates = { completion.Candidates } };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns the caller's identity once session access is proven. The "admin" id needs only the
    /// Administrator role; instances need "execute", strict ownership (Administrators are not
    /// exempt) and the definition's roles.
    /// </summary>
    private async Task<Identity> RequireSessionAsync(string id, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var identity = await IdentityAsync();
        if (id == "admin")
        {
            if (!IsAdmin(context)) throw Denied();
            return identity;
        }
        await RequireAsync("execute", context);
        var instance = await InstanceAsync(id);
        if (instance.Identity?.Id != identity.Id) throw Denied();
        var definition = await database.GetTable<PowerShellUniversal.Terminal>().FirstOrDefaultAsync(item => item.Name == instance.Terminal);
        // The definition is looked up by the instance's terminal name. If no definition has that
        // name, the role check is skipped.
        if (definition is not null && !AllowedRoles(definition.Roles, context)) throw Denied();
        return identity;
    }

    private async Task RequireAsync(string action, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Access is denied outright when the product is unlicensed or the Terminals feature is
        // disabled, whatever the caller's permissions are.
        if (!license.IsLicensed() || features.IsFeatureDisabled(Features.Terminals)) throw Denied();
        if (!await AuthorizedAsync(action, context)) throw Denied();
    }

    /// <summary>
    /// Permission names take the form "automation.terminals/{access}". For example,
    /// "automation.terminals/execute".
    /// </summary>
    private Task<bool> AuthorizedAsync(string access, ServerCallContext context) => permissions.IsAuthorized(context.GetHttpContext().User, $"automation.terminals/{access}", null);

    private async Task<Identity> IdentityAsync() => await identities.GetIdentityAsync() ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));

    private Task<bool> EditableAsync() => AdminConsoleEditability.CanEditAsync(configuration, gitSync, gitSettings, nodeName, database);

    private async Task<PowerShellUniversal.Terminal> DefinitionAsync(string id) => await database.GetTable<PowerShellUniversal.Terminal>().GetAsync(AdminGrpc.ParseId(id, nameof(id))) ?? throw AdminGrpc.NotFound("Terminal");

    /// <summary>
    /// The Id is parsed before any query runs. Identity is included so ownership comparisons see
    /// the owner's Id, and a missing row gives NotFound.
    /// </summary>
    private Task<PowerShellUniversal.TerminalInstance> InstanceAsync(string id)
    {
        long parsed = AdminGrpc.ParseId(id, nameof(id));
        return Task.FromResult(database.GetTable<PowerShellUniversal.TerminalInstance>().Include(item => item.Identity)
            .Where(item => item.Id == parsed).FirstOrDefault() ?? throw AdminGrpc.NotFound("Terminal instance"));
    }

    private async Task<PowerShellUniversal.TerminalInstance> ActiveInstanceAsync(string id)
    {
        var instance = await InstanceAsync(id);
        if (instance.Archived || instance.Status == TerminalStatus.Terminated) throw Precondition("Terminal.Terminated");
        return instance;
    }
    /// <summary>
    /// Administrator here means the "Administrator" role on the HTTP user principal, not a terminal
    /// permission.
    /// </summary>
    private static bool IsAdmin(ServerCallContext context) => context.GetHttpContext().User.IsInRole("Administrator");
    /// <summary>
    /// Administrators always pass, and a null or empty role list means the item is unrestricted.
    /// Otherwise one shared role is enough; for example, roles ["Operator","Reader"] admit a
    /// Reader.
    /// </summary>
    private static bool AllowedRoles(IEnumerable<string>? roles, ServerCallContext context)
        => IsAdmin(context) || roles is null || !roles.Any() || roles.Any(context.GetHttpContext().User.IsInRole);
    /// <summary>
    /// Admin keys include the identity, so each administrator gets a separate admin gate. Instance
    /// keys are the numeric Id alone, so all callers of one instance share a gate.
    /// </summary>
    private static string SessionKey(string id, Identity identity) => id == "admin" ? $"admin:{identity.Id}" : AdminGrpc.ParseId(id, nameof(id)).ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
    private static RpcException Denied() => new(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    private static RpcException Precondition(string detail) => new(new Status(StatusCode.FailedPrecondition, detail));
    /// <summary>
    /// The continuation token is the next skip, or empty when nothing remains. For example, skip 0,
    /// take 50, count 120 gives "50"; skip 100 gives "".
    /// </summary>
    private static Daldevel.PowerShellUniversal.Admin.V1.PageInfo Page(int skip, int take, int count)
        => new()
        {
            ContinuationToken = skip + take < count ? (skip + take).ToString() : "",
            TotalCount = count,
            TotalCountIsExact = true
        };
    /// <summary>
    /// The revision is the uppercase hex SHA-256 of the JSON-serialized entity. A change to any
    /// serialized property yields a new revision.
    /// </summary>
    private static string Revision(PowerShellUniversal.Terminal item)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(item))));
    /// <summary>
    /// A blank or differing revision, compared case-sensitively, aborts with
    /// Terminal.RevisionChanged. Callers must send the value Project last returned.
    /// </summary>
    private static void CheckRevision(PowerShellUniversal.Terminal item, string revision) { if (string.IsNullOrWhiteSpace(revision) || revision != Revision(item)) throw new RpcException(new Status(StatusCode.Aborted, "Terminal.RevisionChanged")); }
    /// <summary>
    /// ReadOnly is reported as true for module-sourced definitions too, matching the checks that
    /// block saving or deleting them. Null strings become empty strings.
    /// </summary>
    private static Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalDefinition Project(PowerShellUniversal.Terminal item) => new()
    {
        Id = item.Id.ToString(), Name = item.Name ?? "", Description = item.Description ?? "", Environment = item.Environment ?? "", Credential = item.Credential ?? "",
        Roles = { item.Roles ?? Array.Empty<string>() }, KeepHistory = item.KeepHistory, IdleTimeout = item.IdleTimeout, ReadOnly = item.ReadOnly || !string.IsNullOrWhiteSpace(item.SourceModule), SourceModule = item.SourceModule ?? "", Revision = Revision(item)
    };
    /// <summary>
    /// IsOwner compares identity Ids. Node comes from nodeName at projection time, not from the
    /// stored instance.
    /// </summary>
    private Daldevel.PowerShellUniversal.Admin.V1.AdminTerminalInstance Project(PowerShellUniversal.TerminalInstance item, Identity identity) => new()
    {
        Id = item.Id.ToString(), Terminal = item.Terminal ?? "", Identity = item.Identity?.Name ?? "", Status = item.Status.ToString(),
        StartedAt = AdminGrpc.Timestamp(item.StartTime), IdleAt = AdminGrpc.Timestamp(item.IdleTime), ProcessId = item.ProcessId, Port = item.Port,
        IsOwner = item.Identity?.Id == identity.Id, Node = nodeName.GetNodeName(), IsPty = item.IsPty
    };
}
