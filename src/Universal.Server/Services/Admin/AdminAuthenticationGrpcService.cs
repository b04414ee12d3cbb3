/*
 * Serves the admin gRPC calls that list, read, create, update and delete authentication methods.
 * Every call first checks the caller's "security.authentication/<access>" permission and the
 * license. Writes also require the admin console to be editable, and they check this again inside
 * the mutation callback. Updates are guarded by a field mask whose allowed paths depend on the
 * method type, and by a revision string: the SHA-256 hex of the stored method's JSON, which the
 * client must send back unchanged. Every response goes through ProjectAsync, which turns nulls
 * into empty strings, hides secret references unless full details are requested, and computes
 * CanUpdate/CanDelete for each item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Language;
using System.Security.Principal;
using System.Threading.Tasks;
using Google.Protobuf.Collections;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Grpc.AspNetCore.Server;
using Daldevel.PowerShellUniversal.Admin.V1;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using OidcMethod = PowerShellUniversal.AuthenticationMethod;

namespace Universal.Server.Services.Admin;

internal sealed class AdminAuthenticationGrpcService : AuthenticationAdministrationService.AuthenticationAdministrationServiceBase
{
    /// <summary>
    /// Only these types can be created here, so Form never can. ListMethods offers only those not
    /// yet present, by exact ordinal name. Windows has no field set below, so an update on it can
    /// only change "disabled".
    /// </summary>
    private static readonly string[] CreatableTypes = ["OpenIDConnect", "Saml2", "WSFederation", "Windows"];
    /// <summary>
    /// Mask paths accepted when updating an OpenIDConnect method. "disabled" is accepted for every
    /// type in addition to these sets.
    /// </summary>
    private static readonly HashSet<string> OidcFields = new() { "callback_path", "client_id", "client_secret", "client_certificate", "client_certificate_password", "resource", "authority", "response_type", "use_token_lifetime", "require_mfa", "get_claims_from_user_info_endpoint", "scopes", "correlation_cookie_same_site", "save_tokens" };
    private static readonly HashSet<string> SamlFields = new() { "callback_path", "entity_id", "metadata_address", "load_metadata", "signing_key", "identity_provider_entity_id", "service_certificate", "single_sign_on_service_url", "allow_unsolicited_authn_response", "name_id_policy" };
    private static readonly HashSet<string> WsFedFields = new() { "callback_path", "use_token_lifetime", "correlation_cookie_same_site", "wtrealm", "wreply", "metadata_address" };
    /// <summary>
    /// Reads go through methods. Create, update and delete go through mutations, whose callbacks
    /// validate or change the item before it is stored.
    /// </summary>
    private readonly IModelService<OidcMethod> methods;
    private readonly IAuthenticationMethodMutationService mutations;
    private readonly IDatabase database;
    private readonly IAuditContextAccessor auditContexts;
    private readonly IPermissionHandler permissions;
    private readonly IConfigurationService configuration;
    private readonly global::UniversalAutomation.IGitSyncService gitSync;
    private readonly IGitSettingsService gitSettings;
    private readonly INodeNameService nodeName;
    private readonly global::UniversalAutomation.Common.Interfaces.ILicenseService license;

    public AdminAuthenticationGrpcService(IModelService<OidcMethod> methods, IAuthenticationMethodMutationService mutations, IDatabase database, IAuditContextAccessor auditContexts, IPermissionHandler permissions, IConfigurationService configuration, global::UniversalAutomation.IGitSyncService gitSync, IGitSettingsService gitSettings, INodeNameService nodeName, global::UniversalAutomation.Common.Interfaces.ILicenseService license)
    {
        this.methods = methods;
        this.mutations = mutations;
        this.database = database;
        this.auditContexts = auditContexts;
        this.permissions = permissions;
        this.configuration = configuration;
        this.gitSync = gitSync;
        this.gitSettings = gitSettings;
        this.nodeName = nodeName;
        this.license = license;
    }

    public override async Task<AuthenticationMethods> ListMethods(ListAuthenticationMethodsRequest request, ServerCallContext context)
    {
        await RequirePermissionAsync("read", context);
        OidcMethod[] all = (await this.methods.GetAll()).ToArray();
        // CanCreate needs both an editable console and the "create" permission.
        AuthenticationMethods result = new() { CanCreate = await CanEditAsync() && await AuthorizedAsync("create", context) };
        foreach (OidcMethod item in all)
        {
            result.Methods.Add(await ProjectAsync(item, context, false));
        }
        // Example: if an OpenIDConnect method already exists, AvailableTypes becomes Saml2,
        // WSFederation and Windows.
        result.AvailableTypes.Add(CreatableTypes.Where(type => all.All(item => item.Type.ToString() != type)));
        // Lists the names of secret variables the caller may pick, sorted case-insensitively.
        result.SecretVariables.Add(SecretVariables(context).Select(item => item.Name).Order(StringComparer.OrdinalIgnoreCase));
        return result;
    }

    public override async Task<AuthenticationMethodDetails> GetMethod(GetAuthenticationMethodRequest request, ServerCallContext context)
    {
        await RequirePermissionAsync("read", context);
        // A missing id yields NotFound rather than a null response.
        OidcMethod method = await this.methods.Get(new LongRequest(AdminGrpc.ParseId(request.Id, "id"))) ?? throw AdminGrpc.NotFound("Authentication");
        return await ProjectAsync(method, context, true);
    }

    /// <summary>
    /// Turns a relative SAML callback into an absolute URI. Empty values and strings that are not
    /// valid relative URIs are returned unchanged. The base is the configured Api.Url when set,
    /// otherwise the current request's scheme, host and PathBase.
    /// </summary>
    private string ResolveSamlCallback(string callback, ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(callback) || !Uri.TryCreate(callback, UriKind.Relative, out _))
            return callback;

        HttpRequest request = context.GetHttpContext().Request;
        string api = this.configuration.GetSettings().Api.Url;
        string requestBase = string.IsNullOrWhiteSpace(api) ? Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase, "").TrimEnd('/') + "/" : api.TrimEnd('/') + "/";
        Uri baseUri = new(requestBase);
        if (baseUri.AbsolutePath == "/" && request.PathBase.HasValue)
            baseUri = new Uri(baseUri, request.PathBase.Value.Trim('/') + "/");
        // The leading slash is trimmed because a rooted relative URI would replace the base path
        // instead of extending it.
        return new Uri(baseUri, callback.TrimStart('/')).AbsoluteUri;
    }

    public override async Task<AuthenticationMethodDetails> SaveMethod(SaveAuthenticationMethodRequest request, ServerCallContext context)
    {
        AuthenticationMethodDetails input = request.Method ?? throw AdminGrpc.Invalid("Authentication.Required");
        // A request without a resource id creates a method; any id means update.
        bool create = string.IsNullOrWhiteSpace(input.Resource?.Id);
        await RequirePermissionAsync(create ? "create" : "update", context);
        await EnsureEditableAsync(context);
        // The scope may be null when an audit context already exists; using on null is allowed.
        using var auditScope = BeginAuthenticationAuditScope(context);
        OidcMethod result;
        if (create)
        {
            // The type must be in CreatableTypes and must parse as an AuthenticationMethodType.
            if (!CreatableTypes.Contains(input.Type) || !System.Enum.TryParse(input.Type, out AuthenticationMethodType type))
                throw AdminGrpc.Invalid("Authentication.InvalidType");
            // Create takes no field values from the request. The new method starts disabled with
            // default settings, and fields are set by a later update.
            if (request.UpdateMask is { Paths.Count: > 0 })
                throw AdminGrpc.Invalid("Authentication.InvalidMask");
            // The default callback is "/sign-in/oidc" for OIDC, an absolute URI for Saml2 and
            // "/sign-in/wsfed" for WSFederation, and Windows gets none. LoadMetadata is true only
            // for Saml2.
            OidcMethod method = new() { Type = type, Disabled = true, CallbackPath = type == AuthenticationMethodType.OpenIDConnect ? "/sign-in/oidc" : type == AuthenticationMethodType.Saml2 ? ResolveSamlCallback("/sign-in/saml2", context) : type == AuthenticationMethodType.WSFederation ? "/sign-in/wsfed" : null, LoadMetadata = type == AuthenticationMethodType.Saml2 };
            OidcMethod? created = await this.mutations.CreateAsync(method, async (value, token) =>
            {
                await EnsureEditableAsync(context);
                // Allows at most one method per type. The check runs inside the mutation callback,
                // against the current stored set.
                if ((await this.methods.GetAll()).Any(existing => existing.Type == value.Type))
                    throw new RpcException(new Status(StatusCode.AlreadyExists, "Authentication.AlreadyExists"));
                token.ThrowIfCancellationRequested();
            }, context.CancellationToken);
            result = created;
        }
        else
        {
            // The callback receives the stored item. It validates editability, mutability,
            // revision and mask, then copies only the masked fields from input onto the item.
            OidcMethod? updated = await this.mutations.UpdateAsync(AdminGrpc.ParseId(input.Resource.Id, "id"), async (item, token) =>
            {
                await EnsureEditableAsync(context);
                EnsureMutable(item);
                // The revision is compared before any field changes, so it must match the item as
                // last read.
                CheckRevision(item, request.ExpectedRevision);
                RepeatedField<string>? paths = request.UpdateMask?.Paths;
                // An update without mask paths is rejected, so a request cannot replace every
                // field by accident.
                if (paths is not { Count: > 0 })
                    throw AdminGrpc.Invalid("Authentication.MaskRequired");
                // Form accepts only native, domain and content. Types without a set, such as
                // Windows, get an empty set.
                HashSet<string> allowed = item.Type switch { AuthenticationMethodType.Form => new HashSet<string>(new[] { "native", "domain", "content" }), AuthenticationMethodType.OpenIDConnect => OidcFields, AuthenticationMethodType.Saml2 => SamlFields, AuthenticationMethodType.WSFederation => WsFedFields, _ => new HashSet<string>() };
                // Every path is checked before any field is copied, so an unknown path changes
                // nothing.
                if (paths.Any(field => field != "disabled" && !allowed.Contains(field)))
                    throw AdminGrpc.Invalid("Authentication.InvalidMask");
                foreach (string field in paths)
                {
                    switch (field)
                    {
                        case "disabled": item.Disabled = input.Disabled; break;
                        case "native": item.Native = input.Native; break;
                        case "domain": item.Domain = input.Domain; break;
                        // Content is parsed as PowerShell, the first parse error's message is
                        // returned as the error, and the text is stored in Settings.
                        case "content": Parser.ParseInput(input.Content, out _, out ParseError[] parseErrors); if (parseErrors.Length > 0) throw AdminGrpc.Invalid(parseErrors[0].Message); item.Settings = input.Content; break;
                        case "callback_path": item.CallbackPath = input.CallbackPath; break;
                        case "client_id": item.ClientId = input.ClientId; break;
                        // The secret fields hold the name of a secret variable, checked by
                        // ValidateSecret. An empty value clears the field.
                        case "client_secret": item.ClientSecret = ValidateSecret(input.ClientSecret, context); break;
                        case "client_certificate": item.ClientCertificate = input.ClientCertificate; break;
                        case "client_certificate_password": item.ClientCertificatePassword = ValidateSecret(input.ClientCertificatePassword, context); break;
                        // The "resource" mask path maps to TargetResource in the message.
                        case "resource": item.Resource = input.TargetResource; break;
                        case "authority": item.Authority = input.Authority; break;
                        case "response_type": item.ResponseType = input.ResponseType; break;
                        case "use_token_lifetime": item.UseTokenLifetime = input.UseTokenLifetime; break;
                        case "require_mfa": item.RequireMfa = input.RequireMfa; break;
                        case "get_claims_from_user_info_endpoint": item.GetClaimsFromUserInfoEndpoint = input.GetClaimsFromUserInfoEndpoint; break;
                        case "scopes": item.Scopes = input.Scopes; break;
                        case "correlation_cookie_same_site": item.CorrelationCookieSameSite = input.CorrelationCookieSameSite; break;
                        case "save_tokens": item.SaveTokens = input.SaveTokens; break;
                        case "metadata_address": item.MetadataAddress = input.MetadataAddress; break;
                        case "wtrealm": item.Wtrealm = input.Wtrealm; break;
                        case "wreply": item.Wreply = input.Wreply; break;
                        case "entity_id": item.EntityId = input.EntityId; break;
                        case "load_metadata": item.LoadMetadata = input.LoadMetadata; break;
                        case "signing_key": item.SigningKey = input.SigningKey; break;
                        case "identity_provider_entity_id": item.IdentityProviderEntityId = input.IdentityProviderEntityId; break;
                        case "service_certificate": item.ServiceCertificate = input.ServiceCertificate; break;
                        case "single_sign_on_service_url": item.SingleSignOnServiceUrl = input.SingleSignOnServiceUrl; break;
                        case "allow_unsolicited_authn_response": item.AllowUnsolicitedAuthnResponse = input.AllowUnsolicitedAuthnResponse; break;
                        // NameIdPolicy must be empty, "undefined", "transient" or "persistent".
                        case "name_id_policy": if (input.NameIdPolicy is not "" and not "undefined" and not "transient" and not "persistent") throw AdminGrpc.Invalid("Authentication.InvalidNameId"); item.NameIdPolicy = input.NameIdPolicy; break;
                    }
                }
                // When an enabled Saml2 method is saved, its callback is stored as an absolute
                // URI. A disabled one keeps the value as given.
                if (item.Type == AuthenticationMethodType.Saml2 && !item.Disabled)
                    item.CallbackPath = ResolveSamlCallback(item.CallbackPath, context);
                token.ThrowIfCancellationRequested();
            }, context.CancellationToken);
            // A null result from UpdateAsync is reported like a revision mismatch.
            result = updated ?? throw new RpcException(new Status(StatusCode.Aborted, "Authentication.RevisionChanged"));
        }
        return await ProjectAsync(result, context, true);
    }

    public override async Task<DeleteResourceResponse> DeleteMethod(DeleteResourceRequest request, ServerCallContext context)
    {
        await RequirePermissionAsync("delete", context);
        await EnsureEditableAsync(context);
        using var auditScope = BeginAuthenticationAuditScope(context);
        bool deleted = await this.mutations.DeleteAsync(AdminGrpc.ParseId(request.Id, "id"), async (item, token) =>
        {
            await EnsureEditableAsync(context);
            EnsureMutable(item);
            // Form methods can never be deleted, and ProjectAsync reports CanDelete false for
            // them.
            if (item.Type == AuthenticationMethodType.Form)
                throw AdminGrpc.Invalid("Authentication.CannotDeleteForm");
            CheckRevision(item, request.ExpectedRevision);
            token.ThrowIfCancellationRequested();
        }, context.CancellationToken);
        // A false result from DeleteAsync is reported as a changed revision.
        if (!deleted)
            throw new RpcException(new Status(StatusCode.Aborted, "Authentication.RevisionChanged"));
        return new DeleteResourceResponse { Deleted = true };
    }


    /// <summary>
    /// Returns the secret variables of type System.String that the caller can see: those with no
    /// roles, or sharing at least one role with the caller, compared case-insensitively.
    /// </summary>
    private IEnumerable<PowerShellUniversal.Variable> SecretVariables(ServerCallContext context)
    {
        var roles = global::UniversalAutomation.ClaimsPrincipalExtensions.GetRoles(context.GetHttpContext().User).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return this.database.Get<PowerShellUniversal.Variable>().Where(item => item.Type == "System.String" && item.Secret && (item.Roles == null || !item.Roles.Any() || item.Roles.Any(roles.Contains)));
    }

    /// <summary>
    /// An empty value returns "" and clears the field. Otherwise the value must exactly match the
    /// name of a secret visible to this caller.
    /// </summary>
    private string ValidateSecret(string value, ServerCallContext context)
    {
        if (value.Length == 0)
            return "";
        if (!SecretVariables(context).Any(item => item.Name == value))
            throw AdminGrpc.Invalid("Authentication.InvalidSecret");
        return value;
    }


    /// <summary>
    /// ListMethods passes details false. Content and secret names then come back blank, and the
    /// SAML callback is returned as stored instead of resolved.
    /// </summary>
    private async Task<AuthenticationMethodDetails> ProjectAsync(OidcMethod item, ServerCallContext context, bool details)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Methods flagged ReadOnly or loaded from appsettings.json are read-only. EnsureMutable
        // applies the same rule on write.
        bool readOnly = item.ReadOnly || item.Source == "appsettings.json";
        bool editable = !readOnly && await CanEditAsync();
        // A stored secret name is returned only if the caller can still see that variable.
        // Otherwise the field is blank.
        HashSet<string> secrets = SecretVariables(context).Select(value => value.Name).ToHashSet(StringComparer.Ordinal);
        return new AuthenticationMethodDetails
        {
            Resource = new ResourceRef { Id = item.Id.ToString() },
            Type = item.Type.ToString(),
            Disabled = item.Disabled,
            Source = item.Source ?? "",
            SourceModule = item.SourceModule ?? "",
            ReadOnly = readOnly,
            CanUpdate = editable && await AuthorizedAsync("update", context),
            CanDelete = editable && item.Type != AuthenticationMethodType.Form && await AuthorizedAsync("delete", context),
            Version = new ResourceVersion { Revision = Revision(item) },
            Content = details && item.Type == AuthenticationMethodType.Form ? item.Settings ?? "" : "",
            Native = item.Native,
            Domain = item.Domain ?? "",
            CallbackPath = details && item.Type == AuthenticationMethodType.Saml2 ? ResolveSamlCallback(item.CallbackPath, context) ?? "" : item.CallbackPath ?? "",
            ClientId = item.ClientId ?? "",
            ClientSecret = details && item.ClientSecret != null && secrets.Contains(item.ClientSecret) ? item.ClientSecret : "",
            ClientCertificate = item.ClientCertificate ?? "",
            ClientCertificatePassword = details && item.ClientCertificatePassword != null && secrets.Contains(item.ClientCertificatePassword) ? item.ClientCertificatePassword : "",
            TargetResource = item.Resource ?? "",
            Authority = item.Authority ?? "",
            ResponseType = item.ResponseType ?? "",
            UseTokenLifetime = item.UseTokenLifetime,
            RequireMfa = item.RequireMfa,
            GetClaimsFromUserInfoEndpoint = item.GetClaimsFromUserInfoEndpoint,
            Scopes = item.Scopes ?? "",
            CorrelationCookieSameSite = item.CorrelationCookieSameSite ?? "",
            SaveTokens = item.SaveTokens,
            MetadataAddress = item.MetadataAddress ?? "",
            Wtrealm = item.Wtrealm ?? "",
            Wreply = item.Wreply ?? "",
            EntityId = item.EntityId ?? "",
            LoadMetadata = item.LoadMetadata,
            SigningKey = item.SigningKey ?? "",
            IdentityProviderEntityId = item.IdentityProviderEntityId ?? "",
            ServiceCertificate = item.ServiceCertificate ?? "",
            SingleSignOnServiceUrl = item.SingleSignOnServiceUrl ?? "",
            AllowUnsolicitedAuthnResponse = item.AllowUnsolicitedAuthnResponse,
            NameIdPolicy = item.NameIdPolicy ?? ""
        };
    }

    /// <summary>
    /// Hashes the whole JSON serialization, so any change to any serialized property changes the
    /// revision.
    /// </summary>
    private static string Revision(OidcMethod item) => System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(item))));

    private static void CheckRevision(OidcMethod item, string expected)
    {
        // A blank expected revision is always rejected, so updates and deletes must send the
        // revision from a prior read.
        if (string.IsNullOrWhiteSpace(expected) || expected != Revision(item))
            throw new RpcException(new Status(StatusCode.Aborted, "Authentication.RevisionChanged"));
    }

    private static void EnsureMutable(OidcMethod item)
    {
        // Mirrors the readOnly computation in ProjectAsync, so CanUpdate false and this error
        // agree.
        if (item.ReadOnly || item.Source == "appsettings.json")
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "ReadOnly"));
    }

    private Task<bool> CanEditAsync() => AdminConsoleEditability.CanEditAsync(this.configuration, this.gitSync, this.gitSettings, this.nodeName, this.database);

    /// <summary>
    /// Stops first on cancellation, then fails with FailedPrecondition when the console is not
    /// editable.
    /// </summary>
    private async Task EnsureEditableAsync(ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        if (!await CanEditAsync())
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));
    }

    /// <summary>
    /// Builds permission names such as "security.authentication/read" and checks them against the
    /// caller's HTTP user.
    /// </summary>
    private Task<bool> AuthorizedAsync(string access, ServerCallContext context) => this.permissions.IsAuthorized(context.GetHttpContext().User, "security.authentication/" + access, null);

    private async Task RequirePermissionAsync(string access, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Permission is checked before the license. Both failures return PermissionDenied, told
        // apart by their message.
        if (!await AuthorizedAsync(access, context))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        if (!this.license.IsLicensed())
            throw new RpcException(new Status(StatusCode.PermissionDenied, "LicenseRequired"));
    }

    /// <summary>
    /// Opens no new scope when an audit context is already current. Otherwise it tags the audit as
    /// "ui" for Cookies, NTLM or Kerberos logins and "api" for any other, and records the gRPC
    /// method and user name.
    /// </summary>
    private IDisposable? BeginAuthenticationAuditScope(ServerCallContext context)
    {
        if (this.auditContexts.Current != null)
            return null;
        IIdentity? identity = context.GetHttpContext().User.Identity;
        string source = identity?.AuthenticationType is "Cookies" or "NTLM" or "Kerberos" ? "ui" : "api";
        return this.auditContexts.BeginScope(new AuditContext(source, context.Method, identity?.Name));
    }
}
