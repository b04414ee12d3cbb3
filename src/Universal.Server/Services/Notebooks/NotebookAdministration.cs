/*
 * Handles notebook administration and execution for remote callers: it exposes option lists,
 * listing, reading, saving, deleting, document rendering, cell execution, run options and session
 * reset. Each public entry point first resolves the caller's stored Identity and checks either a
 * "notebooks/{access}" permission (RequireAsync) or portal and per-notebook access
 * (RequireNotebookAsync). An integrated request context, when present, takes priority over the
 * ClaimsPrincipal for identity, roles and permissions. Saves and deletes also require console
 * editability, refuse read-only or module-sourced notebooks and compare an expected revision
 * inside ManagementModelMutation.RunAsync. Execution parses the stored content into cells, picks
 * one executable cell by index, binds the request's parameters against the chosen parameter set
 * and hands the result to the session manager under a security context scope.
 */
using System.Globalization;
using System.Management.Automation;
using System.Text.Json;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using Universal.Server.Services.Admin;
using UniversalAutomation;
using Identity = PowerShellUniversal.Identity;
using Computer = PowerShellUniversal.Computer;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Role = PowerShellUniversal.Role;
using Variable = PowerShellUniversal.Variable;

namespace Universal.Server.Services.Notebooks;

/// <summary>
/// Holds no mutable state of its own, so every call reloads notebooks, settings and lookup tables
/// from the database or model service.
/// </summary>
internal sealed class NotebookAdministration(IDatabase database, PowerShellUniversal.Platform.IModelService<Notebook> models, IPermissionHandler permissions, IIntegratedRequestContextAccessor requestContext, IIntegratedAuthCache securityContexts, NotebookSessionManager sessions, IConfigurationService configuration, IGitSyncService gitSync, IGitSettingsService gitSettings, PowerShellUniversal.INodeNameService nodeName, ILogger<NotebookAdministration> logger, ISecretManagerService secrets)
{
	/// <summary>
	/// These are the only update-mask paths SaveAsync accepts; any other path rejects the whole
	/// request as an invalid mask.
	/// </summary>
	private static readonly HashSet<string> Fields = new() { "name", "description", "content", "tags", "environment", "credential", "computer", "identity", "roles" };

	/// <summary>
	/// Requires read permission, then reports which mutations the caller may perform and the names
	/// it may select. SaveAsync reuses these lists as the allow-list for selections.
	/// </summary>
	public async Task<NotebookOptions> GetOptionsAsync(System.Security.Claims.ClaimsPrincipal caller, CancellationToken token)
	{
		await RequireAsync(caller, "read", token);
		var options = new NotebookOptions
		{
			CanCreate = await AuthorizedAsync(caller, "create"),
			CanUpdate = await AuthorizedAsync(caller, "update"),
			CanDelete = await AuthorizedAsync(caller, "delete"),
			CanEdit = await EditableAsync(),
		};
		// Disabled environments are left out, so a save cannot select one.
		options.Environments.Add(database.Get<ExecutionEnvironment>().Where(item => !item.Disabled).Select(item => item.Name).OfType<string>());
		// A credential is offered only if it is a PSCredential variable not excluded from run-as.
		// The caller must also be an Administrator, or the variable must have a null or empty role
		// list, or the caller must hold one of its roles.
		options.Credentials.Add(database.Get<Variable>().Where(item => item.Type == "PSCredential" && !item.DisableRunAsSupport && (IsInRole(caller, "Administrator") || item.Role?.Any() != true || item.Role.Any(role => IsInRole(caller, role)))).Select(item => item.Name).OfType<string>());
		// Only Server or Agent computers are offered, plus whichever computer is named after the
		// current node regardless of its type.
		options.Computers.Add(database.Get<Computer>().Where(item => item.Type is ComputerType.Server or ComputerType.Agent || item.Name == nodeName.GetNodeName()).Select(item => item.Name).OfType<string>());
		options.Identities.Add(database.Get<Identity>().Select(item => item.Name).OfType<string>());
		options.Roles.Add(database.Get<Role>().Select(item => item.Name).OfType<string>());
		options.Tags.Add(database.Get<Tag>().Select(item => item.Name).OfType<string>());
		return options;
	}

	public async Task<NotebookList> ListAsync(System.Security.Claims.ClaimsPrincipal caller, NotebookRequest request, CancellationToken token)
	{
		await RequireAsync(caller, "read", token);
		// Filtering, sorting and paging all happen in memory on the result of GetAll.
		var query = await models.GetAll();
		if (!string.IsNullOrWhiteSpace(request.Search))
		{
			// Matches the search text case-insensitively against name, description or any tag; a
			// null name or description counts as empty, and null tags never match.
			query = query.Where(item => (item.Name ?? "").Contains(request.Search, StringComparison.OrdinalIgnoreCase) || (item.Description ?? "").Contains(request.Search, StringComparison.OrdinalIgnoreCase) || item.Tags?.Any(tag => tag.Contains(request.Search, StringComparison.OrdinalIgnoreCase)) == true);
		}
		// Any Sort value other than "environment" falls back to sorting by name.
		Func<Notebook, string?> order = request.Sort == "environment" ? item => item.Environment : item => item.Name;
		var ordered = (request.Descending ? query.OrderByDescending(order) : query.OrderBy(order)).ToArray();
		// The continuation token is the next skip as text while items remain. Example: skip 0,
		// take 25, 60 items gives "25"; skip 50, take 25 gives 75 ≥ 60, so "".
		var (skip, take) = AdminGrpc.Page(request.Page);
		return new NotebookList
		{
			Page = new PageInfo { TotalCount = ordered.Length, TotalCountIsExact = true, ContinuationToken = skip + take < ordered.Length ? (skip + take).ToString() : "" },
			Items = { ordered.Skip(skip).Take(take).Select(item => Project(item, false)) },
		};
	}

	public async Task<NotebookDefinition> GetAsync(System.Security.Claims.ClaimsPrincipal caller, string id, CancellationToken token)
	{
		await RequireAsync(caller, "read", token);
		return Project(await DefinitionAsync(id));
	}

	public async Task<NotebookDefinition> SaveAsync(System.Security.Claims.ClaimsPrincipal caller, SaveNotebookRequest request, CancellationToken token)
	{
		var input = request.Definition ?? throw AdminGrpc.Invalid("Notebook.Required");
		// A blank Id means create; any other Id is parsed and must exist.
		var create = string.IsNullOrWhiteSpace(input.Id);
		await RequireAsync(caller, create ? "create" : "update", token);
		if (!await EditableAsync()) throw Precondition("Notebook.ConsoleReadOnly");
		// Unknown mask paths are always rejected, and an update must name at least one path. A
		// create may omit the mask entirely.
		if (request.UpdateMask?.Paths.Any(field => !Fields.Contains(field)) == true || (!create && request.UpdateMask?.Paths.Count is null or 0)) throw AdminGrpc.Invalid("Notebook.InvalidMask");
		// On create every field counts as requested, so the mask is ignored and all input fields
		// are applied.
		bool Requested(string field) => create || request.UpdateMask!.Paths.Contains(field);
		return await ManagementModelMutation.RunAsync(async () => {
			var existing = create ? new Notebook() : await DefinitionAsync(input.Id);
			// Notebooks flagged read-only or loaded from a source module cannot be changed.
			if (existing.ReadOnly || !string.IsNullOrWhiteSpace(existing.SourceModule)) throw Precondition("Notebook.ReadOnly");
			if (!create) CheckRevision(existing, request.ExpectedRevision);
			// Copies the stored fields into a fresh Notebook so unrequested fields keep their
			// stored values. Tags and roles become new lists, so edits below never touch the
			// loaded instance's lists.
			var item = new Notebook { Id = existing.Id, Name = existing.Name, Description = existing.Description, Content = existing.Content, Tags = existing.Tags?.ToList(), Environment = existing.Environment, Credential = existing.Credential, Computer = existing.Computer, Identity = existing.Identity, Role = existing.Role?.ToList(), ReadOnly = existing.ReadOnly, Module = existing.Module, Command = existing.Command, SourceModule = existing.SourceModule, SourceModuleBase = existing.SourceModuleBase };
			if (Requested("name")) item.Name = input.Name.Trim();
			if (Requested("description")) item.Description = input.Description;
			if (Requested("content")) item.Content = input.Content;
			if (Requested("tags")) item.Tags = input.Tags.ToList();
			// Empty turns a blank selection into null, meaning no environment, credential,
			// computer or identity.
			if (Requested("environment")) item.Environment = Empty(input.Environment);
			if (Requested("credential")) item.Credential = Empty(input.Credential);
			if (Requested("computer")) item.Computer = Empty(input.Computer);
			if (Requested("identity")) item.Identity = Empty(input.Identity);
			if (Requested("roles")) item.Role = input.Roles.ToList();
			// GetOptionsAsync also demands read permission, so saving needs read as well as create
			// or update.
			var options = await GetOptionsAsync(caller, token);
			// Only requested fields are validated against the caller's options. Null selections
			// always pass, while every tag and role must already exist in its table.
			if ((Requested("environment") && item.Environment is not null && !options.Environments.Contains(item.Environment)) || (Requested("credential") && item.Credential is not null && !options.Credentials.Contains(item.Credential)) || (Requested("computer") && item.Computer is not null && !options.Computers.Contains(item.Computer)) || (Requested("identity") && item.Identity is not null && !options.Identities.Contains(item.Identity)) || (Requested("roles") && (item.Role ?? []).Any(role => !options.Roles.Contains(role))) || (Requested("tags") && (item.Tags ?? []).Any(tag => !options.Tags.Contains(tag)))) throw AdminGrpc.Invalid("Notebook.InvalidSelection");
			// An ArgumentException from the model service becomes an invalid-argument error
			// carrying its message.
			try { return Project(create ? await models.CreateAsync(item) : await models.UpdateAsync(item)); }
			catch (ArgumentException error) { throw AdminGrpc.Invalid(error.Message); }
		}, token);
	}

	public async Task DeleteAsync(System.Security.Claims.ClaimsPrincipal caller, NotebookRequest request, CancellationToken token)
	{
		await RequireAsync(caller, "delete", token);
		// The editability check runs before the mutation block, so a read-only console rejects
		// deletes without loading the notebook.
		if (!await EditableAsync()) throw Precondition("Notebook.ConsoleReadOnly");
		await ManagementModelMutation.RunAsync(async () => {
			var item = await DefinitionAsync(request.Id);
			if (item.ReadOnly || !string.IsNullOrWhiteSpace(item.SourceModule)) throw Precondition("Notebook.ReadOnly");
			// CheckRevision rejects a blank revision, so a delete must carry the notebook's
			// current revision.
			CheckRevision(item, request.Revision);
			await models.DeleteAsync(item);
		}, token);
	}

	/// <summary>
	/// Both document readers apply portal and per-notebook access rules and return the stored
	/// content with the current revision.
	/// </summary>
	public async Task<NotebookDocument> GetDocumentAsync(System.Security.Claims.ClaimsPrincipal caller, string id, CancellationToken token) { var item = await RequireNotebookAsync(caller, id, token); return RenderDocument(item, item.Content ?? "", item.GetRevision()); }
	public async Task<NotebookDocument> GetDocumentByNameAsync(System.Security.Claims.ClaimsPrincipal caller, string name, CancellationToken token) { var item = await RequireNotebookByNameAsync(caller, name, token); return RenderDocument(item, item.Content ?? "", item.GetRevision()); }
	public async Task<NotebookDocument> PreviewAsync(System.Security.Claims.ClaimsPrincipal caller, NotebookPreviewRequest request, CancellationToken token)
	{
		await RequireAsync(caller, "read", token);
		// The limit is 1,048,576 characters of the string, not bytes.
		if (request.Content.Length > 1024 * 1024) throw AdminGrpc.Invalid("Notebook.PreviewTooLarge");
		// Renders unsaved content under the stored notebook's id, name and description; the empty
		// revision marks the result as not saved.
		return RenderDocument(await DefinitionAsync(request.Id), request.Content, "");
	}

	/// <summary>
	/// NotebookDocumentParser.Parse splits the content into cells; their Index values are what
	/// ExecuteAsync and GetRunOptionsAsync match against.
	/// </summary>
	private static NotebookDocument RenderDocument(Notebook item, string content, string revision) => new() { Id = item.Id.ToString(), Name = item.Name ?? "", Description = item.Description ?? "", Revision = revision, Cells = { NotebookDocumentParser.Parse(content) } };

	public async Task<NotebookOutput> ExecuteAsync(System.Security.Claims.ClaimsPrincipal caller, NotebookRequest request, CancellationToken token)
	{
		var item = await RequireNotebookAsync(caller, request.Id, token);
		CheckRevision(item, request.Revision);
		// The requested index must name an executable cell in the stored content; a non-executable
		// cell at that index counts as invalid.
		var cell = NotebookDocumentParser.Parse(item.Content ?? "").FirstOrDefault(a => a.Index == request.Cell && a.Executable) ?? throw AdminGrpc.Invalid("Notebook.InvalidCell");
		var identity = await IdentityAsync(caller);
		// With an integrated request context, the scope is built from the resolved identity plus
		// the context's roles and permissions; otherwise it comes from the ClaimsPrincipal. The
		// scope lasts until the method returns.
		using var security = requestContext.Current is { } context ? securityContexts.CreateContextScope(identity, context.Roles ?? [], context.Permissions ?? []) : securityContexts.CreateContextScope(caller);
		// Parameters are bound before logging and execution, so invalid input fails without
		// starting the session.
		var parameters = BindParameters(caller, cell, request);
		logger.LogInformation("Executing notebook {NotebookId} cell {Cell} for identity {IdentityId}.", item.Id, request.Cell, identity.Id);
		try
		{
			// The security context's Id, as text, is passed alongside the roles and bound
			// parameters.
			var output = await sessions.ExecuteAsync(item, identity, security.Context.Roles ?? [], cell.Code, security.Context.Id.ToString(), token, parameters);
			return new() { Text = output.Text, HadErrors = output.HadErrors, Blocks = { output.Blocks.Select(block => new NotebookOutputBlock { Text = block.Text, IsMarkdown = block.IsMarkdown }) } };
		}
		catch (OperationCanceledException) when (!token.IsCancellationRequested)
		{
			throw new RpcException(new Status(StatusCode.DeadlineExceeded, "Notebook.TimedOut"));
		}
		catch (InvalidOperationException error)
		{
			logger.LogWarning(error, "Notebook {NotebookId} execution failed for identity {IdentityId}.", item.Id, identity.Id);
			// The exception message becomes the failed-precondition detail.
			throw Precondition(error.Message);
		}
	}

	/// <summary>
	/// Sessions are keyed by notebook id and identity id, so a reset only affects this caller's
	/// session for this notebook.
	/// </summary>
	public async Task ResetAsync(System.Security.Claims.ClaimsPrincipal caller, string id, CancellationToken token) { var item = await RequireNotebookAsync(caller, id, token); var identity = await IdentityAsync(caller); await sessions.ResetAsync(item.Id, identity.Id, token); }

	private Task<Notebook> RequireNotebookAsync(System.Security.Claims.ClaimsPrincipal caller, string id, CancellationToken token) => RequireNotebookAsync(caller, () => DefinitionAsync(id), token);
	private Task<Notebook> RequireNotebookByNameAsync(System.Security.Claims.ClaimsPrincipal caller, string name, CancellationToken token) => RequireNotebookAsync(caller, () => NameDefinitionAsync(name), token);

	private async Task<Notebook> RequireNotebookAsync(System.Security.Claims.ClaimsPrincipal caller, Func<Task<Notebook>> resolveNotebook, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		var identity = await IdentityAsync(caller);
		// With no settings row, PortalRole is null and no portal role gate applies.
		var security = database.Settings.FirstOrDefault();
		// When the portal is not disabled and portal roles are configured, the caller must hold at
		// least one of them before the notebook is even looked up.
		if (security?.PortalDisabled != true && security?.PortalRole?.Any() == true && !security.PortalRole.Any(role => IsInRole(caller, role))) throw Denied();
		var item = await resolveNotebook() ?? throw AdminGrpc.NotFound("Notebook");
		if (!CanUse(item, identity.Name, role => IsInRole(caller, role))) throw Denied();
		return item;
	}

	/// <summary>
	/// Without an assigned identity, Administrators or holders of any listed role may use the
	/// notebook. With an identity, only that identity name matches, case-insensitively; roles, even
	/// Administrator, no longer matter. Example: Identity "svc" admits caller "SVC" and nobody
	/// else.
	/// </summary>
	internal static bool CanUse(Notebook notebook, string identity, Func<string, bool> isInRole) => string.IsNullOrWhiteSpace(notebook.Identity) ? (isInRole("Administrator") || notebook.Role?.Any(isInRole) == true) : string.Equals(notebook.Identity, identity, StringComparison.OrdinalIgnoreCase);

	private async Task RequireAsync(System.Security.Claims.ClaimsPrincipal caller, string access, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		// Called only for its checks: unauthenticated or unknown callers are rejected before the
		// permission test, and the result is discarded.
		await IdentityAsync(caller);
		if (!await AuthorizedAsync(caller, access)) throw Denied();
	}

	private async Task<Identity> IdentityAsync(System.Security.Claims.ClaimsPrincipal caller)
	{
		// A context identity with a positive Id is loaded by Id; if no row exists, the caller is
		// denied.
		if (requestContext.Current?.Identity is { Id: > 0 }) return await database.GetTable<Identity>().GetAsync(requestContext.Current.Identity.Id) ?? throw Denied();
		if (caller.Identity?.IsAuthenticated != true) throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
		// Otherwise the principal's name must match a stored identity with a positive Id.
		return await database.GetTable<Identity>().FirstOrDefaultAsync(item => item.Name == caller.Identity.Name) is { Id: > 0 } item ? item : throw Denied();
	}
	/// <summary>
	/// With a context holding both a name and a permission set, the check runs against those
	/// granted permissions; otherwise the ClaimsPrincipal is checked. Example permission string:
	/// "notebooks/update".
	/// </summary>
	private Task<bool> AuthorizedAsync(System.Security.Claims.ClaimsPrincipal caller, string access) => requestContext.Current is { Identity.Name: { } name, Permissions: { } granted } ? Task.FromResult(permissions.IsAuthorized(name, granted, $"notebooks/{access}")) : permissions.IsAuthorized(caller, $"notebooks/{access}");
	/// <summary>
	/// Context roles are compared case-insensitively; without them, ClaimsPrincipal.IsInRole
	/// decides.
	/// </summary>
	private bool IsInRole(System.Security.Claims.ClaimsPrincipal caller, string role) => requestContext.Current?.Roles is { } roles ? roles.Contains(role, StringComparer.OrdinalIgnoreCase) : caller.IsInRole(role);
	private Task<bool> EditableAsync() => AdminConsoleEditability.CanEditAsync(configuration, gitSync, gitSettings, nodeName, database);
	private async Task<Notebook> DefinitionAsync(string id) => await database.GetTable<Notebook>().GetAsync(AdminGrpc.ParseId(id, "id")) ?? throw AdminGrpc.NotFound("Notebook");
	/// <summary>
	/// A blank name is reported as not found without querying the table.
	/// </summary>
	private async Task<Notebook> NameDefinitionAsync(string name) => string.IsNullOrWhiteSpace(name) ? throw AdminGrpc.NotFound("Notebook") : await database.GetTable<Notebook>().FirstOrDefaultAsync(item => item.Name == name) ?? throw AdminGrpc.NotFound("Notebook");
	/// <summary>
	/// An unsaved Id of 0 is shown as an empty string. ReadOnly is reported whenever either the
	/// flag or a source module makes the notebook immutable, matching the checks in SaveAsync and
	/// DeleteAsync.
	/// </summary>
	internal static NotebookDefinition Project(Notebook item, bool includeContent = true) => new() { Id = item.Id == 0 ? "" : item.Id.ToString(), Name = item.Name ?? "", Description = item.Description ?? "", Content = includeContent ? item.Content ?? "" : "", Tags = { item.Tags ?? [] }, Environment = item.Environment ?? "", Credential = item.Credential ?? "", Computer = item.Computer ?? "", Identity = item.Identity ?? "", Roles = { item.Role ?? [] }, ReadOnly = item.ReadOnly || !string.IsNullOrWhiteSpace(item.SourceModule), SourceModule = item.SourceModule ?? "", Revision = item.GetRevision() };
	/// <summary>
	/// A missing or stale revision yields Aborted, so clients must reload before retrying.
	/// </summary>
	private static void CheckRevision(Notebook item, string revision) { if (string.IsNullOrWhiteSpace(revision) || item.GetRevision() != revision) throw new RpcException(new Status(StatusCode.Aborted, "Notebook.RevisionChanged")); }
	private static string? Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
	private static RpcException Denied() => new(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
	private static RpcException Precondition(string error) => new(new Status(StatusCode.FailedPrecondition, error));

	/// <summary>
	/// Describes the dialog for running one executable cell: its parameter sets, the parameters of
	/// the selected set with editable defaults, and the usable credentials.
	/// </summary>
	public async Task<JobRunOptions> GetRunOptionsAsync(System.Security.Claims.ClaimsPrincipal caller, NotebookRequest request, CancellationToken token)
	{
		var notebook = await RequireNotebookAsync(caller, request.Id, token);
		CheckRevision(notebook, request.Revision);
		var cell = NotebookDocumentParser.Parse(notebook.Content ?? "").FirstOrDefault(cell => cell.Index == request.Cell && cell.Executable) ?? throw AdminGrpc.Invalid("Notebook.InvalidCell");
		var metadata = ReadParameters(cell);
		var set = SelectParameterSet(metadata.Definitions, request.ParameterSet);
		// SkipDialog is set when the cell declares no parameter block.
		var result = new JobRunOptions { ParameterSet = set, DefaultParameterSet = metadata.Definitions.DefaultParameterSet ?? "", SkipDialog = !metadata.HasParameterBlock };
		result.ParameterSets.Add(metadata.Definitions.ParameterSets);
		foreach (var parameter in Selected(metadata.Definitions, set))
		{
			// This JobParameter exists only so EditableParameter formats the resolved default in
			// the same text form that BindParameters parses.
			var job = new JobParameter { Name = parameter.Name, Type = parameter.Type, DisplayType = parameter.DisplayType, Value = parameter.ResolvedDefaultValue };
			// HasDeferredDefault marks an optional parameter whose default expression did not
			// resolve. Without declared valid values, a string array offers its default items as
			// choices.
			result.Parameters.Add(new JobRunParameter { Name = parameter.Name ?? "", DisplayName = parameter.DisplayName ?? "", Type = parameter.Type ?? "", DisplayType = parameter.DisplayType.ToString(), Help = parameter.HelpText ?? "", Mandatory = parameter.Required, Value = EditableParameter(job), ResolvedDefaultValue = parameter.ResolvedDefaultValue ?? "", HasDeferredDefault = !parameter.Required && parameter.DefaultValue is not null && parameter.ResolvedDefaultValue is null, ValidValues = { parameter.ValidValues?.Count > 0 ? parameter.ValidValues : (parameter.DisplayType == ParameterType.StringArray ? job.StringArrayValue ?? [] : []) }, ParameterSets = { parameter.ParameterSet ?? "Default" } });
		}
		// Uses the same role visibility as GetOptionsAsync but without the run-as exclusion, so
		// every PSCredential variable the caller's roles allow is listed.
		result.Credentials.Add(database.Get<Variable>().Where(variable => variable.Type == "PSCredential" && (IsInRole(caller, "Administrator") || variable.Role?.Any() != true || variable.Role.Any(role => IsInRole(caller, role)))).Select(variable => variable.Name).OfType<string>());
		return result;
	}

	/// <summary>
	/// Parser failures on the cell code surface as invalid-argument errors with the parser's
	/// message.
	/// </summary>
	private static PowerShellUniversal.Automation.NotebookParameterMetadata ReadParameters(NotebookCell cell) { try { return NotebookParameterParser.Parse(cell.Code); } catch (InvalidOperationException error) { throw AdminGrpc.Invalid(error.Message); } }

	private IReadOnlyDictionary<string, object?> BindParameters(System.Security.Claims.ClaimsPrincipal caller, NotebookCell cell, NotebookRequest request)
	{
		var metadata = ReadParameters(cell);
		var set = SelectParameterSet(metadata.Definitions, request.ParameterSet);
		// Selected already keeps one definition per name, so this case-insensitive dictionary
		// cannot hit duplicate keys.
		var definitions = Selected(metadata.Definitions, set).ToDictionary(parameter => parameter.Name ?? "", StringComparer.OrdinalIgnoreCase);
		var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Value lengths are summed as long so many large values cannot overflow before the
		// 1,048,576-character cap is checked.
		if (request.Parameters.Sum(parameter => (long)parameter.Value.Length) > 1024 * 1024) throw AdminGrpc.Invalid("Notebook.InvalidParameterValue");
		foreach (var supplied in request.Parameters) {
			// A name repeated in any casing, or not defined in the selected set, rejects the
			// request.
			if (!names.Add(supplied.Name) || !definitions.TryGetValue(supplied.Name, out var definition)) throw AdminGrpc.Invalid("Notebook.InvalidParameter");
			if (definition.Required && string.IsNullOrWhiteSpace(supplied.Value) && string.IsNullOrWhiteSpace(supplied.Variable)) throw AdminGrpc.Invalid("Notebook.RequiredParameter");
			// A blank optional non-string parameter is skipped so the script's default applies. A
			// blank optional string is still bound as an empty string.
			if (string.IsNullOrWhiteSpace(supplied.Value) && string.IsNullOrWhiteSpace(supplied.Variable) && !definition.Required && definition.Type != "System.String") continue;
			// Only Variable-typed parameters may be marked as variable references.
			if (supplied.IsVariable && definition.DisplayType != ParameterType.Variable) throw AdminGrpc.Invalid("Notebook.InvalidParameterValue");
			object? value;
			if (definition.DisplayType == ParameterType.Variable)
			{
				// The variable name comes from the Variable field, falling back to Value when it
				// is blank.
				var name = string.IsNullOrWhiteSpace(supplied.Variable) ? supplied.Value : supplied.Variable;
				var variable = database.Get<Variable>().FirstOrDefault(variable => variable.Name == name && variable.Type == "PSCredential") ?? throw AdminGrpc.Invalid("Notebook.InvalidParameterValue");
				// Applies the same role visibility rule as the credential lists before reading the
				// secret.
				if (!IsInRole(caller, "Administrator") && variable.Role?.Any() == true && !variable.Role.Any(role => IsInRole(caller, role))) throw Denied();
				// The credential is read from the variable's vault; a missing secret is reported
				// as an invalid value.
				value = secrets.GetSecret<PSCredential>(variable.Vault!, variable.Name!) ?? throw AdminGrpc.Invalid("Notebook.InvalidParameterValue");
			}
			else
			{
				try
				{
					// Parsing uses invariant culture; DateTime keeps round-trip kind, and a string
					// array must be a JSON array such as ["a","b"], with JSON null treated as a
					// format error.
					value = definition.DisplayType switch
					{
						ParameterType.Integer => int.Parse(supplied.Value, CultureInfo.InvariantCulture),
						ParameterType.Boolean => bool.Parse(supplied.Value),
						ParameterType.DateTime => DateTime.Parse(supplied.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
						ParameterType.StringArray => JsonSerializer.Deserialize<string[]>(supplied.Value) ?? throw new FormatException(),
						ParameterType.SecureString => supplied.Value.ToSecureString(),
						_ => supplied.Value,
					};
				}
				catch (Exception error) when (error is FormatException or OverflowException or JsonException) { throw AdminGrpc.Invalid("Notebook.InvalidParameterValue"); }
			}
			// Required parameters are checked again after parsing, so "" or "[]" still count as
			// missing.
			if (definition.Required && ((value is string text && string.IsNullOrWhiteSpace(text)) || (value is string[] items && items.Length == 0))) throw AdminGrpc.Invalid("Notebook.RequiredParameter");
			// Valid values are compared case-insensitively against each array item, or otherwise
			// against the raw supplied text.
			if (definition.ValidValues?.Count > 0 && (value is string[] values2 ? values2 : [supplied.Value]).Any(item => !definition.ValidValues.Contains(item, StringComparer.OrdinalIgnoreCase))) throw AdminGrpc.Invalid("Notebook.InvalidParameterValue");
			// The key uses the definition's declared casing rather than the casing the caller
			// sent.
			values.Add(definition.Name ?? supplied.Name, value);
		}
		// Catches required parameters the request never mentioned at all.
		if (definitions.Values.Any(definition => definition.Required && !values.ContainsKey(definition.Name ?? ""))) throw AdminGrpc.Invalid("Notebook.RequiredParameter");
		return values;
	}

	private static string SelectParameterSet(ScriptParameters parameters, string selected)
	{
		// A blank selection falls back to the declared default set, which may itself be empty.
		var choice = string.IsNullOrWhiteSpace(selected) ? parameters.DefaultParameterSet ?? "" : selected;
		// An empty choice is allowed; any non-empty choice must be one of the declared sets,
		// compared case-insensitively.
		if (choice.Length > 0 && !parameters.ParameterSets.Contains(choice, StringComparer.OrdinalIgnoreCase)) throw AdminGrpc.Invalid("Notebook.InvalidParameterSet");
		return choice;
	}

	/// <summary>
	/// Keeps parameters from the "Default" set plus those in the chosen set; when a name appears in
	/// both, the set-specific one wins. Example: Path in "Default" and in "ByPath" with set
	/// "ByPath" yields the ByPath definition.
	/// </summary>
	private static IEnumerable<ScriptParameter> Selected(ScriptParameters parameters, string set) => parameters.Parameters.Where(parameter => parameter.ParameterSet == "Default" || string.Equals(parameter.ParameterSet, set, StringComparison.OrdinalIgnoreCase)).GroupBy(parameter => parameter.Name, StringComparer.OrdinalIgnoreCase).Select(group => group.FirstOrDefault(parameter => string.Equals(parameter.ParameterSet, set, StringComparison.OrdinalIgnoreCase)) ?? group.First());

	/// <summary>
	/// Produces the text forms BindParameters parses back: "true"/"false", invariant integers,
	/// round-trip "O" dates (empty when no value) and JSON arrays.
	/// </summary>
	internal static string EditableParameter(JobParameter parameter) => parameter.DisplayType switch
	{
		ParameterType.Boolean => parameter.BoolValue ? "true" : "false",
		ParameterType.Integer => parameter.IntegerValue.ToString(CultureInfo.InvariantCulture),
		ParameterType.DateTime => parameter.Value is null ? "" : parameter.DateValue.ToString("O", CultureInfo.InvariantCulture),
		ParameterType.StringArray => JsonSerializer.Serialize(parameter.StringArrayValue?.ToArray() ?? []),
		ParameterType.SecureString => parameter.SecureStringValue ?? "",
		_ => parameter.StringValue ?? "",
	};
}
