/*
 * Serves the admin console's gRPC settings API: the settings navigation, the schema and values of
 * general settings sections and branding, translations, and licenses. Reads come straight from the
 * database, and every call first checks a "resource/access" permission string. Settings and
 * branding writes go through mutation services that pass a callback the current stored model. The
 * callback rechecks editability, compares the client's revision (a SHA-256 hash of the model's
 * JSON) and writes only the masked fields onto a JSON deep copy. Translation writes are serialized
 * on a static semaphore, and license changes are also accepted on a one-way git-synced node.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Interfaces;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using SettingsService = Daldevel.PowerShellUniversal.Admin.V1.SettingsService;
using ValidationResult = Daldevel.PowerShellUniversal.Admin.V1.ValidationResult;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Role = PowerShellUniversal.Role;
using Variable = PowerShellUniversal.Variable;

namespace Universal.Server.Services.Admin;

/// <summary>
/// The two cascading value sources are pushed new values after branding or license changes, so
/// components that observe them refresh without reloading.
/// </summary>
internal sealed class AdminSettingsGrpcService(
    IDatabase database,
    PowerShellUniversal.Services.IPermissionHandler permissions,
    IIdentityService identities,
    IUniversalConfigurationService writer,
    ISettingsMutationService settingsMutations,
    IBrandingMutationService brandingMutations,
    IAuditContextAccessor auditContexts,
    IConfigurationService configuration,
    IGitSyncService gitSync,
    IGitSettingsService gitSettings,
    INodeNameService nodeName,
    ILicenseService licenses,
    Microsoft.AspNetCore.Components.CascadingValueSource<Branding> brandingState,
    Microsoft.AspNetCore.Components.CascadingValueSource<LicenseState> licenseState) : SettingsService.SettingsServiceBase
{
    public override async Task<SettingsNavigation> GetSettingsNavigation(GetSettingsNavigationRequest request,
        ServerCallContext context)
    {
        var result = new SettingsNavigation();
        // A missing "settings" group is a server configuration fault, so it raises
        // InvalidOperationException rather than a gRPC status.
        if (!PinnedMenuCatalog.TryGetDefinition("settings", out var group))
            throw new InvalidOperationException("Settings navigation is not registered.");

        foreach (var tab in PinnedMenuCatalog.TabsFor(group))
        {
            // Tabs the caller may not access are left out silently rather than failing the whole
            // call.
            if (!await AuthorizedAsync(tab.Resource, tab.Access, context)) continue;
            // Key cuts off the length of "settings-" without checking the text, so each tab key
            // must carry that prefix: "settings-general" becomes "general".
            result.Categories.Add(new SettingsCategory
            {
                Key = tab.Key["settings-".Length..],
                LabelKey = tab.LocKey ?? tab.Label,
                GroupKey = tab.TabSection ?? "",
                IconPath = AdminMenuIcons.GetPath(tab.Icon),
                Licensed = !tab.RequiresLicense || licenses.IsLicensed()
            });
        }

        return result;
    }

    /// <summary>
    /// Builds the field list for a section and fills choice lists from live data: enabled
    /// environments, roles, credential variables the caller may see, computers not of type
    /// ComputerOnly, and each computer group twice, as its string form suffixed " (All)" and "
    /// (Any)".
    /// </summary>
    public override async Task<SettingsSchema> GetSettingsSchema(GetSettingsSchemaRequest request,
        ServerCallContext context)
    {
        await RequireSectionAsync(request.Section, "read", context);
        var result = new SettingsSchema { Section = request.Section, SchemaVersion = "1" };
        result.Settings.AddRange(
            request.Section == "branding"
                ? AdminSettingsFields.BrandingFields.Select(item => item.Definition)
                : AdminSettingsFields.ForSection(request.Section).Select(item => item.Definition));
        foreach (var setting in result.Settings)
        {
            var options = setting.Key switch
            {
                "DefaultEnvironment" or "ApiEnvironment" or "SecurityEnvironment" => database.Get<ExecutionEnvironment>()
                    .Where(item => !item.Disabled).Select(item => item.Name).OfType<string>(),
                "ProxyCredential" => database.Get<Variable>().Where(item =>
                    item.Type == "PSCredential" && !item.DisableRunAsSupport && (context.GetHttpContext().User.IsInRole("Administrator") ||
                    item.Role == null || item.Role.Count == 0 || item.Role.Any(context.GetHttpContext().User.IsInRole))).Select(item => item.Name).OfType<string>(),
                "PortalRole" => database.Get<Role>().Select(item => item.Name).OfType<string>(),
                "DefaultRunOn" => database.Get<Computer>().Where(item => item.Type != ComputerType.ComputerOnly)
                    .Select(item => item.Name).OfType<string>().Concat(database.Get<ComputerGroup>().SelectMany(item => new[] { item + " (All)", item + " (Any)" })),
                "SensitiveJobOutputKeys" => SensitiveDataRedactor.DefaultKeys,
                _ => null
            };
            // OfType<string> above drops entries whose name is null, so no choice has a null
            // value.
            if (options != null) setting.Choices.AddRange(options.Select(item => new SettingChoice { Value = item, Label = item }));
            // These keys are optional, so a blank choice goes first to let the client select none.
            if (setting.Key is "DefaultRunOn" or "DefaultEnvironment" or "ApiEnvironment" or "SecurityEnvironment" or "ProxyCredential")
                setting.Choices.Insert(0, new SettingChoice { Value = "", Label = "" });
            // The module discovery schedule is limited to four cron presets, with an empty value
            // meaning disabled; labels are localization keys, hence Localize.
            if (setting.Key == "ModuleDiscoveryFrequency")
                foreach (var item in new[] { ("", "Disabled"), ("*/15 * * * *", "Every15Minutes"), ("0 */1 * * *", "EveryHour"), ("0 0 */1 * *", "EveryDay") })
                {
                    setting.AllowedValues.Add(item.Item1);
                    setting.Choices.Add(new SettingChoice { Value = item.Item1, Label = item.Item2, Localize = true });
                }
        }

        return result;
    }

    /// <summary>
    /// The model read is the first stored row, or a fresh default when none is stored, so a
    /// never-saved section still returns values and a revision.
    /// </summary>
    public override async Task<SettingsDocument> GetSettings(GetSettingsRequest request,
        ServerCallContext context)
    {
        await RequireSectionAsync(request.Section, "read", context);
        return request.Section == "branding"
            ? await MapAsync(request.Section, CurrentBranding(), AdminSettingsFields.BrandingFields, context)
            : await MapAsync(request.Section, CurrentSettings(), AdminSettingsFields.ForSection(request.Section), context);
    }

    /// <summary>
    /// Checks every key present in Values, since no mask is involved, and needs only update
    /// permission. Any failure throws instead of returning Valid = false.
    /// </summary>
    public override async Task<ValidationResult> ValidateSettings(ValidateSettingsRequest request,
        ServerCallContext context)
    {
        var input = request.Settings ?? throw AdminGrpc.Invalid();
        await RequireSectionAsync(input.Section, "update", context);
        ValidateValues(input, input.Values.Select(item => item.Key).ToArray());
        return new ValidationResult { Valid = true };
    }

    public override async Task<SaveSettingsResponse> SaveSettings(SaveSettingsRequest request,
        ServerCallContext context)
    {
        var input = request.Settings ?? throw AdminGrpc.Invalid();
        // Saving needs read as well as update, because the response returns the stored values.
        await RequireSectionAsync(input.Section, "read", context);
        await RequireSectionAsync(input.Section, "update", context);
        // Secret values are not accepted here, and a null or empty update mask is rejected, so a
        // save always names the fields it changes.
        if (request.SecretValues.Count != 0 || request.UpdateMask?.Paths.Count is null or 0)
            throw AdminGrpc.Invalid();
        // Only masked paths are type-checked and written. Unmasked values are still checked for
        // duplicate keys and are otherwise ignored.
        ValidateValues(input, request.UpdateMask.Paths);
        // Disposed when the method returns, so the audit scope covers the mutation and the state
        // notification.
        using var auditScope = BeginSettingsAuditScope(context);
        if (input.Section == "branding")
        {
            // Editability, revision and read-only state are checked inside the callback, against
            // the very model being replaced, not against an earlier read.
            await brandingMutations.UpdateAsync(async (current, cancellationToken) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                await RequireEditableAsync();
                CheckRevision(request.ExpectedRevision, current);
                if (current.ReadOnly) throw ReadOnly();
                // The masked fields are written onto a deep copy, so the service's current
                // instance is never changed in place.
                var updated = Copy(current);
                Apply(updated, input, request.UpdateMask.Paths, AdminSettingsFields.BrandingFields);
                return updated;
            }, context.CancellationToken);
            // Re-reads branding from the database so observers get the stored result.
            await brandingState.NotifyChangedAsync(CurrentBranding());
        }
        else
        {
            // Only the general settings path maps a ValidationException from the mutation service
            // to InvalidArgument with its message.
            try
            {
                await settingsMutations.UpdateAsync(async (current, cancellationToken) =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await RequireEditableAsync();
                    CheckRevision(request.ExpectedRevision, current);
                    if (current.ReadOnly) throw ReadOnly();
                    var updated = Copy(current);
                    Apply(updated, input, request.UpdateMask.Paths, AdminSettingsFields.ForSection(input.Section));
                    return updated;
                }, context.CancellationToken);
            }
            catch (ValidationException exception)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, exception.Message));
            }
        }

        // Reloading through GetSettings returns the new revision the client must send with its
        // next save.
        return new SaveSettingsResponse
        {
            Settings = await GetSettings(new GetSettingsRequest { Section = input.Section }, context)
        };
    }

    /// <summary>
    /// Replaces stored branding with a new object that keeps only Id, ReadOnly, Module, Command,
    /// SourceModule and SourceModuleBase, so every other branding property returns to its default.
    /// Unlike SaveSettings, the read-only check runs before the revision check.
    /// </summary>
    public override async Task<SettingsDocument> ResetBranding(GetSettingsRequest request, ServerCallContext context)
    {
        await RequireSectionAsync("branding", "read", context);
        await RequireSectionAsync("branding", "update", context);
        using var auditScope = BeginSettingsAuditScope(context);
        await brandingMutations.UpdateAsync(async (current, cancellationToken) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            await RequireEditableAsync();
            if (current.ReadOnly) throw ReadOnly();
            CheckRevision(request.ExpectedRevision, current);
            return new Branding
            {
                Id = current.Id,
                ReadOnly = current.ReadOnly,
                Module = current.Module,
                Command = current.Command,
                SourceModule = current.SourceModule,
                SourceModuleBase = current.SourceModuleBase
            };
        }, context.CancellationToken);
        await brandingState.NotifyChangedAsync(CurrentBranding());
        return await GetSettings(new GetSettingsRequest { Section = "branding" }, context);
    }

    /// <summary>
    /// Enforces the wire-level rules before anything is written. Duplicate keys anywhere in Values
    /// are rejected by ordinal comparison, and each path must name a field in the section and have
    /// a value.
    /// </summary>
    private static void ValidateValues(SettingsDocument input, IEnumerable<string> paths)
    {
        var fields = input.Section == "branding"
            ? AdminSettingsFields.BrandingFields.Select(item => item.Definition).ToArray()
            : AdminSettingsFields.ForSection(input.Section).Select(item => item.Definition).ToArray();
        if (input.Values.Select(item => item.Key).Distinct(StringComparer.Ordinal).Count() != input.Values.Count)
            throw AdminGrpc.Invalid();
        foreach (var path in paths)
        {
            var definition = fields.FirstOrDefault(@field => @field.Key == path) ?? throw AdminGrpc.Invalid();
            var value = input.Values.FirstOrDefault(@field => @field.Key == path) ?? throw AdminGrpc.Invalid();
            // Value kind must match the field type. Strings must be in AllowedValues when that
            // list is non-empty. Integers must fit in 32 bits (3,000,000,000 fails) and reach
            // Minimum when one is set; there is no maximum check. An unknown type never validates.
            var valid = definition.Type switch
            {
                SettingValueType.String => value.ValueCase == SettingValue.ValueOneofCase.StringValue &&
                                           (definition.AllowedValues.Count == 0 ||
                                            definition.AllowedValues.Contains(value.StringValue)),
                SettingValueType.StringList => value.ValueCase == SettingValue.ValueOneofCase.StringListValue,
                SettingValueType.Integer => value.ValueCase == SettingValue.ValueOneofCase.IntegerValue &&
                                             value.IntegerValue is >= int.MinValue and <= int.MaxValue &&
                                            (!definition.HasMinimum ||
                                             value.IntegerValue >= definition.Minimum),
                SettingValueType.Boolean => value.ValueCase == SettingValue.ValueOneofCase.BooleanValue,
                _ => false
            };
            // Redacted values are rejected even when well typed, so a masked placeholder sent back
            // by a client cannot overwrite the stored value.
            if (!valid || value.Redacted) throw AdminGrpc.Invalid();
        }
    }

    /// <summary>
    /// Relies on ValidateValues having run first. Single throws InvalidOperationException, not a
    /// gRPC status, when a path matches no field or value.
    /// </summary>
    private static void Apply<T>(T target, SettingsDocument input, IEnumerable<string> paths,
        IReadOnlyList<AdminSettingsField<T>> fields)
    {
        foreach (var path in paths)
            fields.Single(item => item.Definition.Key == path)
                .Write(target, input.Values.Single(item => item.Key == path));
    }

    /// <summary>
    /// CanUpdate needs a model that is not read-only, an editable console and update permission on
    /// the section's resource. The &amp;&amp; order skips the permission query when an earlier test
    /// fails.
    /// </summary>
    private async Task<SettingsDocument> MapAsync<T>(string section, T value,
        IReadOnlyList<AdminSettingsField<T>> fields, ServerCallContext context) where T : IConfigurationModel
    {
        var result = new SettingsDocument
        {
            Section = section,
            Version = new ResourceVersion { Revision = Revision(value) },
            CanUpdate = !value.ReadOnly && await CanEditAsync() &&
                        await AuthorizedAsync(section == "branding" ? "settings.branding" : "settings.general", "update",
                            context)
        };
        result.Values.AddRange(fields.Select(@field => @field.Read(value)));
        return result;
    }

    private Settings CurrentSettings() => database.Get<Settings>().FirstOrDefault() ?? new Settings();
    private Branding CurrentBranding() => database.Get<Branding>().FirstOrDefault() ?? new Branding();

    /// <summary>
    /// Returns null when an audit scope is already active, so an outer scope keeps attribution, and
    /// disposing null through using is harmless. Cookie, NTLM and Kerberos logins count as "ui";
    /// any other authentication type, such as a bearer token, counts as "api".
    /// </summary>
    private IDisposable? BeginSettingsAuditScope(ServerCallContext context)
    {
        if (auditContexts.Current != null) return null;
        var identity = context.GetHttpContext().User.Identity;
        var source = identity?.AuthenticationType is "Cookies" or "NTLM" or "Kerberos" ? "ui" : "api";
        return auditContexts.BeginScope(new AuditContext(source, context.Method, identity?.Name));
    }

    /// <summary>
    /// A JSON round trip gives a deep copy, but only state that System.Text.Json serializes
    /// survives in it.
    /// </summary>
    private static T Copy<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value)) ??
        throw new InvalidOperationException("Could not copy settings.");

    /// <summary>
    /// A failed write becomes FailedPrecondition, using the writer's error text or "RequiredFields"
    /// when it gives none.
    /// </summary>
    private static void EnsureWritten(ConfigurationResult result)
    {
        if (!result.Success)
            throw new RpcException(new Status(StatusCode.FailedPrecondition, result.Error ?? "RequiredFields"));
    }

    /// <summary>
    /// 64 upper-case hex characters. Any change in the serialized JSON, including a reordered
    /// dictionary, gives a different revision.
    /// </summary>
    private static string Revision<T>(T value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));

    /// <summary>
    /// A blank expected revision counts as a conflict, so clients must always echo the revision
    /// they last read.
    /// </summary>
    private static void CheckRevision<T>(string expected, T value)
    {
        if (string.IsNullOrWhiteSpace(expected) || expected != Revision(value))
            throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
    }

    private Task<bool> CanEditAsync() =>
        AdminConsoleEditability.CanEditAsync(configuration, gitSync, gitSettings, nodeName, database);

    /// <summary>
    /// With allowOneWay, a non-editable console is still accepted when git sync is on in OneWay
    /// mode for this computer, the mode is not "Demo", IsPSU is not "true", and this node's
    /// Computer record matches { ReadOnly: false } with no DeploymentVersion. Only license calls
    /// pass true.
    /// </summary>
    private async Task RequireEditableAsync(bool allowOneWay = false)
    {
        var canEdit = await CanEditAsync();
        if (canEdit) return;
        if (allowOneWay && gitSync.IsEnabled &&
            (await gitSettings.GetSettingsForComputerAsync(null))?.SyncBehavior == GitSyncBehavior.OneWay &&
            configuration.GetSetting(ConfigurationSetting.Mode) != "Demo" &&
            configuration.GetSetting(ConfigurationSetting.IsPSU) != "true" &&
            database.First<Computer>(item => item.Name == nodeName.GetNodeName()) is { ReadOnly: false } node &&
            node.DeploymentVersion == null)
            return;

        throw ReadOnly();
    }
    /// <summary>
    /// One status is shared by a non-editable console and a read-only record, so clients cannot
    /// tell the two apart by code.
    /// </summary>
    private static RpcException ReadOnly() => new(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));

    /// <summary>
    /// Cancellation is checked before the permission lookup. The permission key joins its parts,
    /// for example "settings.general/update".
    /// </summary>
    private Task<bool> AuthorizedAsync(string resource, string access, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        return permissions.IsAuthorized(context.GetHttpContext().User, $"{resource}/{access}", null);
    }

    private async Task RequireAsync(string resource, string access, ServerCallContext context)
    {
        if (!await AuthorizedAsync(resource, access, context)) throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    private async Task RequireSectionAsync(string section, string access, ServerCallContext context)
    {
        // Branding checks permission before the license, so an unlicensed caller without
        // permission gets PermissionDenied, not LicenseRequired.
        if (section == "branding")
        {
            await RequireAsync("settings.branding", access, context);
            if (!licenses.IsLicensed())
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
            return;
        }

        // ForSection is called only for its effect on the section name, so anything it throws for
        // an unknown section comes before the permission check.
        _ = AdminSettingsFields.ForSection(section);
        await RequireAsync("settings.general", access, context);
    }

    /// <summary>
    /// CanCreate needs an editable console and create permission. The list is sorted by name and
    /// omits the strings to keep it small.
    /// </summary>
    public override async Task<SettingsTranslations> ListTranslations(GetSettingsNavigationRequest request,
        ServerCallContext context)
    {
        await RequireAsync("platform.translations", "read", context);
        var result = new SettingsTranslations
            { CanCreate = await CanEditAsync() && await AuthorizedAsync("platform.translations", "create", context) };
        foreach (var item in database.Get<Translation>().OrderBy(item => item.Name))
            result.Translations.Add(await MapTranslationAsync(item, context, false));
        return result;
    }

    public override async Task<SettingsTranslation> GetTranslation(GetSettingsTranslationRequest request,
        ServerCallContext context)
    {
        await RequireAsync("platform.translations", "read", context);
        // Lookup is by language id, ignoring case, since that id is the translation's public Id.
        var item = database.Get<Translation>().FirstOrDefault(item =>
                       string.Equals(item.LanguageId, request.LanguageId, StringComparison.OrdinalIgnoreCase)) ??
                   throw AdminGrpc.NotFound("Translation");
        return await MapTranslationAsync(item, context);
    }

    /// <summary>
    /// An empty Id means create; otherwise Id is the existing language id. Permissions are checked
    /// before waiting on the gate, while editability, existence, revision and uniqueness are
    /// checked inside it, so no other translation write in this process can interleave.
    /// </summary>
    public override async Task<SettingsTranslation> SaveTranslation(SaveSettingsTranslationRequest request,
        ServerCallContext context)
    {
        var input = request.Translation ?? throw AdminGrpc.Invalid();
        var creating = string.IsNullOrWhiteSpace(input.Id);
        await RequireAsync("platform.translations", "read", context);
        await RequireAsync("platform.translations", creating ? "create" : "update", context);
        await TranslationMutationGate.WaitAsync(context.CancellationToken);
        try
        {
            await RequireEditableAsync();
            var existing = creating
                ? null
                : database.Get<Translation>().FirstOrDefault(item => string.Equals(item.LanguageId, input.Id, StringComparison.OrdinalIgnoreCase));
            if (!creating && existing == null) throw AdminGrpc.NotFound("Translation");
            if (existing?.ReadOnly == true) throw ReadOnly();
            if (existing != null) CheckTranslationRevision(request.ExpectedRevision, existing);
            // Only "name", "language_id" and "strings" may be masked. On create, unmasked fields
            // stay empty and then fail the name and language id check.
            if (request.UpdateMask is null || request.UpdateMask.Paths.Count == 0 || request.UpdateMask.Paths.Any(path =>
                    path is not ("name" or "language_id" or "strings")))
                throw AdminGrpc.Invalid();
            var updated = existing == null ? new Translation() : Copy(existing);
            if (request.UpdateMask.Paths.Contains("name")) updated.Name = input.Name;
            if (request.UpdateMask.Paths.Contains("language_id")) updated.LanguageId = input.LanguageId;
            if (request.UpdateMask.Paths.Contains("strings")) updated.Strings = input.Strings.ToDictionary();

            // Language ids must not contain path or wildcard characters, control characters or
            // "..": "en-US" passes, "en/US" and "a..b" fail. String keys must not be blank.
            if (string.IsNullOrWhiteSpace(updated.Name) || string.IsNullOrWhiteSpace(updated.LanguageId) ||
                updated.LanguageId.IndexOfAny(new[] { '/', '\\', ':', '"', '<', '>', '|', '?', '*' }) >= 0 ||
                updated.LanguageId.Any(char.IsControl) || updated.LanguageId.Contains("..", StringComparison.Ordinal) ||
                updated.Strings?.Keys.Any(string.IsNullOrWhiteSpace) == true)
                throw AdminGrpc.Invalid();
            // Keys must be unique ignoring case: "Save" and "save" together are rejected even
            // though the dictionary can hold both.
            if (updated.Strings != null && updated.Strings.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != updated.Strings.Count)
                throw AdminGrpc.Invalid();
            // Another record, told apart by Id, may not use the same language id in any case,
            // which also covers renames.
            if (database.Get<Translation>().Any(item =>
                    item.Id != updated.Id && string.Equals(item.LanguageId, updated.LanguageId,
                        StringComparison.OrdinalIgnoreCase)))
                throw AdminGrpc.Invalid();

            // The write is synced with the caller's identity. The response is looked up by the new
            // language id, since a rename changes it.
            EnsureWritten(await writer.WriteAndSyncAsync(updated, await identities.GetIdentityAsync()));
            return await GetTranslation(new GetSettingsTranslationRequest { LanguageId = updated.LanguageId }, context);
        }
        finally
        {
            // Released in finally so a failed check or write cannot leave the gate held. WaitAsync
            // sits before try, so a cancelled wait releases nothing.
            TranslationMutationGate.Release();
        }
    }

    /// <summary>
    /// Needs only delete permission. The lookup, read-only check and revision check run inside the
    /// gate, like saves.
    /// </summary>
    public override async Task<DeleteResourceResponse> DeleteTranslation(DeleteResourceRequest request,
        ServerCallContext context)
    {
        await RequireAsync("platform.translations", "delete", context);
        await TranslationMutationGate.WaitAsync(context.CancellationToken);
        try
        {
            await RequireEditableAsync();
            var item = database.Get<Translation>().FirstOrDefault(item =>
                           string.Equals(item.LanguageId, request.Id, StringComparison.OrdinalIgnoreCase)) ??
                       throw AdminGrpc.NotFound("Translation");
            if (item.ReadOnly) throw ReadOnly();
            CheckTranslationRevision(request.ExpectedRevision, item);
            await writer.RemoveAndSyncAsync(item, await identities.GetIdentityAsync());
            return new DeleteResourceResponse();
        }
        finally
        {
            TranslationMutationGate.Release();
        }
    }

    /// <summary>
    /// Permission checks run only when the record is editable; otherwise both flags are false
    /// without querying.
    /// </summary>
    private async Task<SettingsTranslation> MapTranslationAsync(Translation item, ServerCallContext context,
        bool includeStrings = true)
    {
        var editable = !item.ReadOnly && await CanEditAsync();
        var result = new SettingsTranslation
        {
            Id = item.LanguageId ?? "",
            Name = item.Name ?? "",
            LanguageId = item.LanguageId ?? "",
            Revision = TranslationRevision(item),
            ReadOnly = item.ReadOnly,
            StringCount = item.StringCount,
            CanUpdate = editable && await AuthorizedAsync("platform.translations", "update", context),
            CanDelete = editable && await AuthorizedAsync("platform.translations", "delete", context)
        };
        if (includeStrings && item.Strings != null) result.Strings.Add(item.Strings);
        return result;
    }

    /// <summary>
    /// Zeroes the Id and orders the strings by ordinal key before hashing, so two stores of the
    /// same content agree: {"b","a"} and {"a","b"} hash the same. The copy leaves the caller's item
    /// unchanged.
    /// </summary>
    private static string TranslationRevision(Translation item)
    {
        var normalized = Copy(item);
        normalized.Id = 0;
        normalized.Strings = item.Strings?.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return Revision(normalized);
    }

    private static void CheckTranslationRevision(string expected, Translation item)
    {
        if (string.IsNullOrWhiteSpace(expected) || expected != TranslationRevision(item))
            throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
    }

    /// <summary>
    /// Upload and delete rights need an editable console, or the one-way git sync case. A trial can
    /// be offered only with create rights, no current license and the license service's consent.
    /// </summary>
    public override async Task<SettingsLicenses> ListLicenses(GetSettingsNavigationRequest request,
        ServerCallContext context)
    {
        await RequireAsync("settings.licenses", "read", context);
        var canEdit = await CanEditLicensesAsync();
        var create = canEdit && await AuthorizedAsync("settings.licenses", "create", context);
        var result = new SettingsLicenses
        {
            Licensed = licenses.IsLicensed(),
            CanCreate = create,
            CanUpload = canEdit && await AuthorizedAsync("settings.licenses", "update", context),
            CanRequestTrial = create && !licenses.IsLicensed() && await licenses.CanRequestTrialLicenseAsync()
        };
        // An unlicensed server gets a developer sign-in path on the local login port, falling back
        // to a default port when none is set, unless that port is disabled.
        if (!licenses.IsLicensed() && !configuration.GetSettings().DisablePSULoginPort)
            result.DeveloperLoginPath = $"http://localhost:{configuration.GetSettings().PSULoginPort ?? "5000"}/api/v1/signin/daldevel";

        var delete = canEdit && await AuthorizedAsync("settings.licenses", "delete", context);
        // Dates use yyyy-MM-dd with the invariant culture. A license tied to a computer name, or
        // online, never shows an end. Licenses with a Source, or read-only ones, cannot be
        // deleted, matching DeleteLicense.
        foreach (var item in await licenses.Get())
            result.Licenses.Add(new SettingsLicense
            {
                Id = item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Issued = item.StartDate.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture),
                Expiring = item.EndDate.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture),
                UntilCanceled = item.Online || item.ComputerName is not null,
                TypeKey = LicenseTypeKey(item),
                Licensee = item.Licensee ?? "",
                Site = item.Site ?? "",
                Quantity = item.Seats,
                Source = item.Source ?? "",
                CanDelete = delete && !item.ReadOnly && string.IsNullOrEmpty(item.Source),
                Revision = Revision(item)
            });
        return result;
    }

    /// <summary>
    /// Upload selects update permission and otherwise create. License text must not be blank and
    /// may be at most 1,048,576 characters.
    /// </summary>
    public override async Task<SettingsLicenses> AddLicense(AddSettingsLicenseRequest request,
        ServerCallContext context)
    {
        await RequireAsync("settings.licenses", "read", context);
        await RequireAsync("settings.licenses", request.Upload ? "update" : "create", context);
        await RequireEditableAsync(allowOneWay: true);
        if (string.IsNullOrWhiteSpace(request.LicenseText) || request.LicenseText.Length > 1048576)
            throw AdminGrpc.Invalid();
        await licenses.Add(new License { LicenseText = request.LicenseText }, false);
        // State is pushed to observers before the refreshed list is built.
        await licenseState.NotifyChangedAsync(licenses.GetLicenseState());
        return await ListLicenses(new GetSettingsNavigationRequest(), context);
    }

    /// <summary>
    /// Rejects read-only and sourced licenses just as ListLicenses hides their delete button, then
    /// checks the revision from that list.
    /// </summary>
    public override async Task<DeleteResourceResponse> DeleteLicense(DeleteResourceRequest request,
        ServerCallContext context)
    {
        await RequireAsync("settings.licenses", "delete", context);
        await RequireEditableAsync(allowOneWay: true);
        var item = (await licenses.Get()).FirstOrDefault(item => item.Id == AdminGrpc.ParseId(request.Id, "id")) ??
                   throw AdminGrpc.NotFound("License");
        if (item.ReadOnly || !string.IsNullOrEmpty(item.Source)) throw ReadOnly();
        CheckRevision(request.ExpectedRevision, item);
        await licenses.RemoveAsync(item.Id);
        await licenseState.NotifyChangedAsync(licenses.GetLicenseState());
        return new DeleteResourceResponse();
    }

    /// <summary>
    /// The email is trimmed before both validation and sending. A server that is already licensed,
    /// or one the license service refuses, gets FailedPrecondition "TrialLicenseFailure".
    /// </summary>
    public override async Task<SettingsLicenses> RequestTrial(RequestSettingsTrialRequest request,
        ServerCallContext context)
    {
        await RequireAsync("settings.licenses", "read", context);
        await RequireAsync("settings.licenses", "create", context);
        await RequireEditableAsync(allowOneWay: true);
        if (!new EmailAddressAttribute().IsValid(request.Email.Trim()))
            throw AdminGrpc.Invalid("InvalidEmailAddress");
        if (licenses.IsLicensed() || !await licenses.CanRequestTrialLicenseAsync())
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "TrialLicenseFailure"));
        await licenses.RequestTrialLicenseAsync(request.Email.Trim());
        await licenseState.NotifyChangedAsync(licenses.GetLicenseState());
        return await ListLicenses(new GetSettingsNavigationRequest(), context);
    }

    /// <summary>
    /// Repeats the allowOneWay rule of RequireEditableAsync, so the flags shown by ListLicenses
    /// match what the license calls accept.
    /// </summary>
    private async Task<bool> CanEditLicensesAsync() =>
        await CanEditAsync() || gitSync.IsEnabled &&
        (await gitSettings.GetSettingsForComputerAsync(null))?.SyncBehavior == GitSyncBehavior.OneWay &&
        configuration.GetSetting(ConfigurationSetting.Mode) != "Demo" &&
        configuration.GetSetting(ConfigurationSetting.IsPSU) != "true" &&
        database.First<Computer>(item => item.Name == nodeName.GetNodeName()) is { ReadOnly: false } node &&
        node.DeploymentVersion == null;

    /// <summary>
    /// Precedence runs Developer, then Account for a computer-bound license, then Online or Offline
    /// when there is no Version, then the product type. An online license with no version or
    /// computer name maps to "Online".
    /// </summary>
    private static string LicenseTypeKey(License item) =>
        item.Developer ? "Developer" :
        item.ComputerName != null ? "Account" :
        string.IsNullOrEmpty(item.Version) ? item.Online ? "Online" : "Offline" :
        item.Type switch
        {
            PowerShellUniversal.Models.LicenseType.PowerShellUniversalEnterprise => "Enterprise",
            PowerShellUniversal.Models.LicenseType.PowerShellUniversalTrial => "Trial",
            PowerShellUniversal.Models.LicenseType.PowerShellUniversalServer => "Server",
            PowerShellUniversal.Models.LicenseType.PowerShellUniversalGlobal => "Global",
            PowerShellUniversal.Models.LicenseType.PowerShellUniversalSite => "Site",
            _ => "Unknown"
        };

    /// <summary>
    /// Static, so one gate is shared by every instance in the process and only one translation save
    /// or delete runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim TranslationMutationGate = new(1, 1);
}
