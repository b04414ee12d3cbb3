/*
 * Serves the admin gRPC calls for platform variables: listing, reading, form options, saving,
 * deleting, importing vault secrets and checking Windows credentials. Every call combines three
 * checks: "platform.variables/<access>" permissions, per-variable role visibility in FindAsync and
 * HasRoleAccess, and whether the admin console can be edited. Saves use optimistic concurrency:
 * the client returns the revision from MapAsync, a SHA-256 hash of the serialized variable plus
 * its secret revision, and a mismatch aborts the save. Value-only secret writes go straight to the
 * secret manager under the refresh coordinator's mutation lock. Every other save goes through the
 * variable model service and is then read back.
 */
using System.Management.Automation;
using System.Security;
using System.Security.Cryptography;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Linq.Expressions;
using Google.Protobuf.Collections;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using Daldevel.PowerShellUniversal.Admin.V1;
using Variable = PowerShellUniversal.Variable;
using VariableMessage = Daldevel.PowerShellUniversal.Admin.V1.Variable;
using Computer = PowerShellUniversal.Computer;
using Role = PowerShellUniversal.Role;

namespace Universal.Server.Services.Admin;

internal sealed class AdminConfigurationGrpcService(
    IModelService<Variable> variables,
    ISecretManagerService secrets,
    VariableSecretRevisionStore secretRevisions,
    IDatabase database,
    VariableRefreshCoordinator variableRefreshCoordinator,
    IPermissionHandler permissions,
    IIdentityService identities,
    IConfigurationService configuration,
    IGitSyncService gitSync,
    IGitSettingsService gitSettings,
    INodeNameService nodeName,
    ILicenseService license,
    ILogger<AdminConfigurationGrpcService> logger) : ConfigurationDataService.ConfigurationDataServiceBase
{
    /// <summary>
    /// Update-mask paths a client may name; any other path makes SaveVariable reject the request. A
    /// value-only request may name only "value".
    /// </summary>
    private static readonly HashSet<string> EditableFields = ["resource.name", "description", "type", "scope", "database", "roles", "tags", "vault_id", "password_not_required", "disable_run_as_support", "value"];

    public override async Task<ListVariablesResponse> ListVariables(ListVariablesRequest request, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Role filtering happens before paging, so page counts cover only variables the caller can
        // see, and ordering by Id keeps skip offsets stable between calls.
        var visible = (await variables.GetAll()).Where(item => HasRoleAccess(item, context)).OrderBy(item => item.Id).ToArray();
        var (skip, take) = AdminGrpc.Page(request.Page);
        // The total count is the number of visible variables, not the size of the whole table.
        var response = new ListVariablesResponse { Page = Page(visible.Length, skip, take) };
        foreach (var item in visible.Skip(skip).Take(take)) response.Variables.Add(await MapAsync(item, context));
        return response;
    }

    public override async Task<VariableMessage> GetVariable(GetVariableRequest request, ServerCallContext context)
    {
        var item = await FindAsync(request.Id, context);
        return await MapAsync(item, context);
    }

    public override async Task<VariableFormOptions> GetVariableFormOptions(GetVariableFormOptionsRequest request, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Without a license the vault list is fixed to "Database", matching AvailableVaults.
        var response = new VariableFormOptions { CanCreate = await AuthorizedAsync("create", context), CanEditConsole = await CanEditAsync(), CanSelectVault = license.IsLicensed() };
        // Credential validation is offered only on Windows, and only to callers with update or
        // create access, the same test ValidateVariableCredential enforces.
        response.CanValidateCredential = OperatingSystem.IsWindows() && (await AuthorizedAsync("update", context) || await AuthorizedAsync("create", context));
        response.Vaults.Add(response.CanSelectVault ? secrets.GetVaults().Select(item => item.Name).OfType<string>() : ["Database"]);
        response.Roles.Add(database.Get<Role>().Select(item => item.Name).OfType<string>());
        foreach (var tag in database.Get<Tag>())
        {
            // Tags with blank names are skipped, so Tags and TagStyles stay the same length and in
            // the same order.
            if (string.IsNullOrWhiteSpace(tag.Name)) continue;
            response.Tags.Add(tag.Name);
            response.TagStyles.Add(new VariableTagStyle { Name = tag.Name, Color = tag.Color ?? "", FontColor = tag.FontColor ?? "", IconPath = string.IsNullOrWhiteSpace(tag.Icon) ? "" : AdminMenuIcons.GetPath(tag.Icon) });
        }
        return response;
    }

    public override async Task<VariableMessage> SaveVariable(SaveVariableRequest request, ServerCallContext context)
    {
        if (request.Variable is not { } input || input.Resource is not { } resource) throw AdminGrpc.Invalid();
        context.CancellationToken.ThrowIfCancellationRequested();
        // A blank id means create; otherwise FindAsync raises NotFound or PermissionDenied before
        // any permission or revision check.
        var existing = string.IsNullOrWhiteSpace(resource.Id) ? null : await FindAsync(resource.Id, context);
        await RequireAsync(existing is null ? "create" : "update", context);
        // Only updates are checked against the expected revision; creates ignore it.
        CheckRevision(request.ExpectedRevision, existing);
        // An update must name at least one path, while a create may omit the mask and then sets
        // every field.
        if (existing is not null && (request.UpdateMask is null || request.UpdateMask.Paths.Count == 0)) throw AdminGrpc.Invalid();
        if (request.UpdateMask?.Paths.Any(path => !EditableFields.Contains(path)) == true) throw AdminGrpc.Invalid();
        var revealsExisting = request.HasNewSecretValue || request.HasUserName || request.HasNewPassword;
        // Sending a new secret value, user name or password on an update counts as changing the
        // value, so the mask must include "value".
        if (existing is not null && revealsExisting && !request.UpdateMask!.Paths.Contains("value")) throw AdminGrpc.Invalid();

        if (request.ValueOnly)
        {
            // Value-only saves apply only to existing secret or database variables with a mask
            // limited to "value"; for example, a mask of ["value", "description"] is blocked.
            var blocked = existing is null || !(existing.Secret || existing.Database) || request.UpdateMask?.Paths.Any(path => path != "value") == true;
            // CanSetValuesAsync can allow value writes while the console is not editable;
            // read-only variables still accept values if they are secret or belong to a module.
            if (blocked || !await CanSetValuesAsync() || (existing!.ReadOnly && !existing.Secret && existing.Module is null)) throw ReadOnly();
        }
        else if (!await CanEditAsync() || existing?.ReadOnly == true)
        {
            throw ReadOnly();
        }

        var item = existing is null ? new Variable() : ModuleVariableValueEditor.CreateEditableCopy(existing);
        // Clients cannot set ReadOnly: it is copied from the stored variable, and new variables
        // are always false.
        item.ReadOnly = existing?.ReadOnly == true;
        // No field is copied on value-only requests; on create every field is copied, on update
        // only masked ones.
        bool FieldAllowed(string path) => !request.ValueOnly && (existing is null || request.UpdateMask!.Paths.Contains(path));
        if (FieldAllowed("resource.name")) item.Name = resource.Name;
        if (FieldAllowed("description")) item.Description = input.Description;
        if (FieldAllowed("type")) item.Type = input.Type;
        if (FieldAllowed("scope"))
        {
            // Enum.TryParse also accepts numeric strings such as "99" that map to no member;
            // IsDefined rejects those.
            if (!Enum.TryParse<VariableScope>(input.Scope, out var scope) || !Enum.IsDefined(scope)) throw AdminGrpc.Invalid();
            item.Scope = scope;
        }
        if (FieldAllowed("database")) item.Database = input.Database;
        if (FieldAllowed("roles")) item.Role = input.Roles.ToList();
        if (FieldAllowed("tags")) item.Tags = input.Tags.ToList();
        if (FieldAllowed("vault_id")) item.Vault = string.IsNullOrWhiteSpace(input.VaultId) ? null : input.VaultId;
        if (FieldAllowed("password_not_required")) item.PasswordNotRequired = input.PasswordNotRequired;
        if (FieldAllowed("disable_run_as_support")) item.DisableRunAsSupport = input.DisableRunAsSupport;
        // An existing secret stays secret whatever the input says, and naming a vault makes a
        // variable secret.
        item.Secret = (existing?.Secret ?? input.Secret) || !string.IsNullOrWhiteSpace(item.Vault);
        item.Type = NormalizeType(item.Type)!;
        // Name is checked after mask application, so an update that leaves the name unmasked keeps
        // the stored name.
        if (string.IsNullOrWhiteSpace(item.Name)) throw AdminGrpc.Invalid();
        var existingVariables = await variables.GetAll();
        // Names must be unique ignoring case; the variable's own Id is excluded so renaming it to
        // itself passes.
        if (existingVariables.Any(other => other.Id != item.Id && string.Equals(other.Name, item.Name, StringComparison.OrdinalIgnoreCase))) throw AdminGrpc.Invalid("VariableNameMustBeUnique");

        if (item.Secret)
        {
            // Secrets cannot be database variables and must be "System.String" or "PSCredential".
            if (item.Database || item.Type is not "System.String" and not "PSCredential") throw AdminGrpc.Invalid();
            if (string.IsNullOrWhiteSpace(item.Vault)) item.Vault = "Database";
            // Vault availability is checked only when the vault changes, so an existing variable
            // keeps a vault that is no longer listed.
            if (item.Vault != existing?.Vault && !AvailableVaults().Contains(item.Vault)) throw AdminGrpc.Invalid();
            if (request.HasNewSecretValue)
            {
                if (item.Type != "System.String") throw AdminGrpc.Invalid();
                item.Value = PSSerializer.Serialize(request.NewSecretValue);
            }
            if (request.HasUserName || request.HasNewPassword)
            {
                // A credential needs a user name, and also a password unless PasswordNotRequired
                // is set.
                if (item.Type != "PSCredential" || string.IsNullOrWhiteSpace(request.UserName) || (!item.PasswordNotRequired && string.IsNullOrEmpty(request.NewPassword))) throw AdminGrpc.Invalid();
                item.UserName = request.UserName;
                item.Password = request.NewPassword;
            }
        }
        else
        {
            // Non-secret variables reject every secret input.
            if (revealsExisting || item.Vault is not null) throw AdminGrpc.Invalid();
            // Non-secret values are serialized on create, or on update only when "value" is
            // masked.
            if (existing is null || request.UpdateMask!.Paths.Contains("value")) item.Value = SerializeValue(input, item.Type, request.ValueOnly);
        }

        // Value-only secret saves write to the vault and update just MissingSecret, bypassing the
        // model service's update.
        if (request.ValueOnly && item.Secret)
        {
            // The lock spans the vault write, the revision advance and the MissingSecret update,
            // so the three happen together relative to other holders.
            using var writeLock = await variableRefreshCoordinator.AcquireMutationLockAsync();
            // Starts true, so a request with neither a new secret value nor a user name writes
            // nothing and still succeeds.
            var wrote = true;
            if (request.HasNewSecretValue) wrote = secrets.SetSecret(item.Name, PSSerializer.Serialize(request.NewSecretValue), item.Vault);
            else if (request.HasUserName)
            {
                using var secret = new SecureString();
                // With PasswordNotRequired the credential gets an empty SecureString and the
                // supplied password is ignored.
                if (!item.PasswordNotRequired) foreach (var character in request.NewPassword) secret.AppendChar(character);
                wrote = secrets.SetSecret(item.Name, new PSCredential(request.UserName, secret), item.Vault);
            }
            if (!wrote) throw new RpcException(new Status(StatusCode.FailedPrecondition, "VariableSecretWriteFailed"));
            if (request.HasNewSecretValue || request.HasUserName)
            {
                item.MissingSecret = false;
                // Vault contents are not part of the serialized variable, so advancing the stored
                // revision is what changes the hash Revision returns.
                await secretRevisions.AdvanceAsync(item);
                await database.GetTable<Variable>().UpdateAsync(item, value => value.MissingSecret);
            }
            // Re-reading the variable returns the new revision the client must send with its next
            // save.
            return await MapAsync(await FindAsync(resource.Id, context), context);
        }
        // Create, value-only non-secret update through the value update context, or full update.
        var saved = existing is null
            ? await variables.CreateAsync(item)
            : request.ValueOnly && !item.Secret
                ? await variables.UpdateAsync(ModuleVariableValueEditor.CreateValueUpdateContext(item, item.Value))
                : await variables.UpdateAsync(item);
        // Reading back by the saved id returns the stored state and its revision.
        return await MapAsync(await FindAsync(saved.Id.ToString(CultureInfo.InvariantCulture), context), context);
    }

    public override async Task<DeleteResourceResponse> DeleteVariable(DeleteResourceRequest request, ServerCallContext context)
    {
        await RequireAsync("delete", context);
        var item = await FindAsync(request.Id, context);
        // Deleting also requires an editable console, a non-read-only variable and a matching
        // revision.
        if (!await CanEditAsync() || item.ReadOnly) throw ReadOnly();
        CheckRevision(request.ExpectedRevision, item);
        await variables.DeleteAsync(item);
        return new DeleteResourceResponse();
    }

    /// <summary>
    /// Lists every importable vault secret without paging, with all values removed from the
    /// response.
    /// </summary>
    public override async Task<ListVariablesResponse> ListImportableSecrets(GetVariableFormOptionsRequest request, ServerCallContext context)
    {
        await RequireAsync("create", context);
        if (!await CanEditAsync()) throw ReadOnly();
        var response = new ListVariablesResponse();
        foreach (var item in await secrets.ImportSecrets())
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            var variable = await MapAsync(item, context);
            variable.Secret = true;
            variable.ValueRedacted = true;
            variable.Value = "";
            variable.DisplayValue = "********";
            variable.ArrayValues.Clear();
            response.Variables.Add(variable);
        }
        return response;
    }

    public override async Task<VariableMessage> ImportSecret(ImportSecretRequest request, ServerCallContext context)
    {
        await RequireAsync("create", context);
        if (!await CanEditAsync()) throw ReadOnly();
        // The source must match name and vault exactly, whereas the duplicate check below ignores
        // case.
        var source = (await secrets.ImportSecrets()).FirstOrDefault(item => item.Name == request.Name && item.Vault == request.Vault) ?? throw AdminGrpc.NotFound("Secret");
        var existing = await variables.GetAll();
        if (existing.Any(item => string.Equals(item.Name, source.Name, StringComparison.OrdinalIgnoreCase))) throw AdminGrpc.Invalid("SecretAlreadyExists");
        // The imported variable stores no value, only its name, vault, type and description.
        var item = new Variable { Name = source.Name, Vault = source.Vault, Type = NormalizeType(source.Type), Description = source.Description, Secret = true };
        return await MapAsync(await variables.CreateAsync(item), context);
    }

    public override async Task<ValidateVariableCredentialResponse> ValidateVariableCredential(ValidateVariableCredentialRequest request, ServerCallContext context)
    {
        if (!await AuthorizedAsync("update", context) && !await AuthorizedAsync("create", context)) throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        context.CancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) throw new RpcException(new Status(StatusCode.Unimplemented, "NotSupported"));
        if (string.IsNullOrWhiteSpace(request.UserName)) throw AdminGrpc.Invalid();
        // The throttle is keyed by the caller's identity name; unnamed callers all share the empty
        // key.
        var caller = context.GetHttpContext().User.Identity?.Name ?? "";
        // TryValidate returning false means the caller hit the attempt limit, reported as
        // ResourceExhausted.
        if (!CredentialValidationThrottle.Shared.TryValidate(caller, () => identities.ValidateLocalPassword(request.UserName, request.Password), out var valid)) throw new RpcException(new Status(StatusCode.ResourceExhausted, "TooManyAttempts"));
        return new ValidateVariableCredentialResponse { Valid = valid };
    }

    private async Task<Variable> FindAsync(string id, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        var item = await variables.Get(new LongRequest(AdminGrpc.ParseId(id))) ?? throw AdminGrpc.NotFound("Variable");
        // Existing variables hidden by role are reported as PermissionDenied rather than NotFound.
        return HasRoleAccess(item, context) ? item : throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    private static bool HasRoleAccess(Variable item, ServerCallContext context)
    {
        // Administrators see every variable, variables with no roles are visible to everyone,
        // otherwise the caller needs any one listed role.
        return context.GetHttpContext().User.IsInRole("Administrator") || item.Role is not { Count: > 0 } || item.Role.Any(context.GetHttpContext().User.IsInRole);
    }

    /// <summary>
    /// For example, access "update" checks the permission "platform.variables/update".
    /// </summary>
    private Task<bool> AuthorizedAsync(string access, ServerCallContext context) => permissions.IsAuthorized(context.GetHttpContext().User, "platform.variables/" + access, null);
    private async Task RequireAsync(string access, ServerCallContext context) { if (!await AuthorizedAsync(access, context)) throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied")); }
    private Task<bool> CanEditAsync() => AdminConsoleEditability.CanEditAsync(configuration, gitSync, gitSettings, nodeName, database);

    private async Task<bool> CanSetValuesAsync()
    {
        if (await CanEditAsync()) return true;
        // Used when the console is not editable: value writes still need git sync enabled, a mode
        // other than "Demo" and a ReadOnly setting other than "true".
        if (!gitSync.IsEnabled || configuration.GetSetting(ConfigurationSetting.Mode) == "Demo" || configuration.GetSetting(ConfigurationSetting.ReadOnly) == "true") return false;
        var settings = await gitSettings.GetSettingsForComputerAsync(null);
        var computer = database.First<Computer>(item => item.Name == nodeName.GetNodeName());
        // Also requires one-way sync and a record for this node that is not read-only and has no
        // deployment version.
        return settings?.SyncBehavior == GitSyncBehavior.OneWay && computer is { ReadOnly: false, DeploymentVersion: null };
    }

    private IEnumerable<string> AvailableVaults() => !license.IsLicensed() ? ["Database"] : secrets.GetVaults().Select(item => item.Name).OfType<string>();
    private static RpcException ReadOnly() => new(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));
    /// <summary>
    /// Any change to a stored field or to the secret revision changes the hash, so concurrent
    /// editors detect each other.
    /// </summary>
    private string Revision(Variable item) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(item) + secretRevisions.GetRevision(item))));

    private void CheckRevision(string revision, Variable? existing)
    {
        // A stale or empty revision on an existing variable fails with Aborted "EditorConflict".
        if (existing is not null && revision != Revision(existing)) throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
    }

    /// <summary>
    /// With 25 items, skip 0 and take 10 the token is "10"; with skip 20, 30 is not below 25, so
    /// the token is empty.
    /// </summary>
    private static PageInfo Page(int count, int skip, int take) => new() { TotalCount = count, TotalCountIsExact = true, ContinuationToken = skip + take < count ? (skip + take).ToString(CultureInfo.InvariantCulture) : "" };

    /// <summary>
    /// Only "String" in any case is rewritten; every other value, including null, passes through
    /// unchanged.
    /// </summary>
    private static string NormalizeType(string? type) => string.Equals(type, "String", StringComparison.OrdinalIgnoreCase) ? "System.String" : type!;

    private static string SerializeValue(VariableMessage input, string type, bool valueOnly)
    {
        // Value-only saves serialize the raw text regardless of the declared type.
        if (valueOnly) return PSSerializer.Serialize(input.Value);
        // A Boolean or Int32 that fails to parse falls to the default arm, so "abc" for
        // "System.Int32" is rejected; other types are rejected too.
        object value = type switch
        {
            "System.String" => input.Value,
            "System.Boolean" when bool.TryParse(input.Value, out var boolean) => boolean,
            "System.Int32" when int.TryParse(input.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer) => integer,
            "System.Collections.ArrayList" => new ArrayList(input.ArrayValues.ToArray()),
            _ => throw AdminGrpc.Invalid()
        };
        return PSSerializer.Serialize(value);
    }

    private async Task<VariableMessage> MapAsync(Variable item, ServerCallContext context)
    {
        // Treats a vault reference as secret even if the flag is unset.
        var secret = item.Secret || !string.IsNullOrWhiteSpace(item.Vault);
        var canEdit = await CanEditAsync();
        var update = await AuthorizedAsync("update", context);
        // Update and delete need an editable console and a non-read-only variable; setting a value
        // follows the same rules SaveVariable applies to value-only requests.
        var response = new VariableMessage
        {
            Resource = new ResourceRef { Id = item.Id.ToString(CultureInfo.InvariantCulture), Name = item.Name ?? "" },
            Version = new ResourceVersion { Revision = Revision(item) },
            Description = item.Description ?? "",
            Type = NormalizeType(item.Type) ?? "System.String",
            Scope = item.Scope.ToString(),
            Database = item.Database,
            Secret = secret,
            ValueRedacted = secret,
            VaultId = item.Vault ?? "",
            ReadOnly = item.ReadOnly,
            Module = item.Module ?? "",
            Required = item.Required,
            MissingSecret = item.MissingSecret,
            PasswordNotRequired = item.PasswordNotRequired,
            DisableRunAsSupport = item.DisableRunAsSupport,
            CanUpdate = canEdit && update && !item.ReadOnly,
            CanDelete = canEdit && !item.ReadOnly && await AuthorizedAsync("delete", context),
            CanSetValue = update && (secret || item.Database) && await CanSetValuesAsync() && (!item.ReadOnly || secret || item.Module is not null),
            DisplayValue = secret ? "********" : "$null"
        };
        response.Roles.Add(item.Role ?? []);
        response.Tags.Add(item.Tags ?? []);
        // Only non-secret values are deserialized; secrets keep the masked display and an empty
        // Value.
        if (!secret && !string.IsNullOrEmpty(item.Value))
        {
            try
            {
                object? value = PSSerializer.Deserialize(item.Value);
                response.DisplayValue = value?.ToString() ?? "$null";
                // Unwrapping the PSObject lets the ArrayList test and the invariant-culture
                // conversion see the real value.
                if (value is PSObject psObject) value = psObject.BaseObject;
                response.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                // Arrays are returned item by item in ArrayValues, with Value left empty.
                if (value is ArrayList array)
                {
                    response.Value = "";
                    response.ArrayValues.Add(array.Cast<object?>().Select(value => value?.ToString() ?? ""));
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.Xml.XmlException or ArgumentException)
            {
                // A value that cannot be deserialized is masked and marked not updatable instead
                // of failing the call.
                logger.LogWarning(exception, "Failed to deserialize variable {VariableId}", item.Id);
                response.DisplayValue = "********";
                response.CanUpdate = false;
            }
        }
        return response;
    }
}
