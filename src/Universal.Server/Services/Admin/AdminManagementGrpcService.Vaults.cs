/*
 * Admin gRPC handlers that list, install and remove managed PowerShell versions through multiPwsh,
 * and that create, update and script-edit secret vaults. Each public handler first calls
 * RequireAsync with a management kind and access verb, and only then touches any service. Vault
 * saves copy the stored vault or start a new one, overwrite only the fields the changes predicate
 * accepts, then validate the merged result before UpdateAsync or CreateAsync. The vaults.ps1
 * script is read and written with its ETag as a revision, so a stale save is rejected as a
 * conflict.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using System.Threading.Tasks;
using System.Xml;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using PowerShellUniversal;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using Variable = PowerShellUniversal.Variable;
using Vault = PowerShellUniversal.Vault;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
	private sealed record ManagementCapabilities(bool Editable, bool Update, bool Delete, bool Restart);

	/// <summary>
	/// Fixed list of HTTP method names; HEAD is not among them.
	/// </summary>
	private static readonly string[] RateLimitMethods = new string[8] { "GET", "POST", "PUT", "DELETE", "PATCH", "OPTIONS", "CONNECT", "TRACE" };

	/// <summary>
	/// The access verbs this file passes to RequireAsync and AuthorizedAsync, plus "*".
	/// </summary>
	private static readonly string[] PermissionAccesses = new string[6] { "*", "read", "create", "execute", "delete", "update" };

	/// <summary>
	/// A null xaml is replaced by an empty StackPanel so the script can still be validated.
	/// FormatException and XmlException become AdminGrpc.Invalid carrying the exception message;
	/// other exceptions propagate unchanged.
	/// </summary>
	private static void ValidatePortalCode(string? xaml, string? script, bool isWidget)
	{
		try
		{
			PortalContentFiles.Validate(xaml ?? "<StackPanel xmlns=\"https://github.com/avaloniaui\" />", script, isWidget);
		}
		catch (Exception exception) when (exception is FormatException or XmlException)
		{
			throw AdminGrpc.Invalid(exception.Message);
		}
	}

	/// <summary>
	/// Builds new instance and property objects so later edits to the result leave the input
	/// untouched. A null list or null Properties yields an empty list.
	/// </summary>
	private static IList<PortalComponentInstance> ClonePortalInstances(IList<PortalComponentInstance>? instances)
	{
		return (instances ?? new List<PortalComponentInstance>()).Select(
			(PortalComponentInstance instance) => new PortalComponentInstance
			{
				Name = instance.Name,
				Width = instance.Width,
				Height = instance.Height,
				Row = instance.Row,
				Column = instance.Column,
				Offset = instance.Offset,
				ModulePath = instance.ModulePath,
				Properties = (from property in instance.Properties ?? new List<PortalComponentProperty>()
				select new PortalComponentProperty
				{
					Name = property.Name,
					Type = property.Type,
					Description = property.Description,
					Value = property.Value,
					DefaultValue = property.DefaultValue,
					Required = property.Required
				}).ToList()
			}).ToList();
	}

	/// <summary>
	/// Matching is ordinal and case-sensitive, and OfType drops null choices. With choices
	/// {"a","b"}, selecting "A" throws, while an empty selection always passes.
	/// </summary>
	private static void ValidatePortalChoices(IEnumerable<string> selected, IEnumerable<string> choices)
	{
		HashSet<string> allowed = choices.OfType<string>().ToHashSet(StringComparer.Ordinal);
		if (selected.Any((string value) => !allowed.Contains(value)))
		{
			throw AdminGrpc.Invalid("RequiredFields");
		}
	}

	public override async Task<PowerShellVersionsPage> GetPowerShellVersions(PowerShellVersionsRequest request, ServerCallContext context)
	{
		await RequireAsync(ManagementKind.Environments, "read", context);
		// The install check honours request.Refresh, but availability below is always queried with
		// refresh off.
		bool canInstall = await multiPwsh.CanInstallAsync(request.Refresh, context.CancellationToken);
		IReadOnlyList<PowerShellVersionInfo> versions = await multiPwsh.GetPowerShellVersionsAsync(request.Refresh, context.CancellationToken);
		MultiPwshAvailability availability = await multiPwsh.GetAvailabilityAsync(false, context.CancellationToken);
		bool canDelete = await AuthorizedAsync(ManagementKind.Environments, "delete", context);
		PowerShellVersionsPage page = new PowerShellVersionsPage
		{
			Available = availability.IsAvailable,
			AvailabilityError = (availability.Error ?? ""),
			CanInstall = (canInstall && availability.IsAvailable),
			CanCreate = await AuthorizedAsync(ManagementKind.Environments, "create", context)
		};
		page.Versions.Add(from version in versions
			select new ManagedPowerShellVersion
			{
				Name = (version.Name ?? ""),
				Version = (version.Version ?? ""),
				Path = (version.Path ?? ""),
				Scope = (version.Scope ?? ""),
				Isolated = version.Isolated,
				CanRemove = (canDelete && version.CanRemove && !string.IsNullOrWhiteSpace(version.Version))
			});
		// Sends an icon path for each listed key so the client can draw these actions.
		string[] value = new string[7] { "download", "reload", "delete", "check-circle", "info-circle", "global", "code" };
		foreach (string key in value)
		{
			page.Icons[key] = AdminMenuIcons.GetPath(key);
		}
		return page;
	}

	public override async Task<PowerShellVersionMutationResponse> InstallPowerShellVersion(InstallPowerShellVersionRequest request, ServerCallContext context)
	{
		await RequireAsync(ManagementKind.Environments, "create", context);
		if (string.IsNullOrWhiteSpace(request.Selector))
		{
			throw AdminGrpc.Invalid("RequiredFields");
		}
		// Checked with refresh off; failing here maps to FailedPrecondition rather than an
		// invalid-argument error.
		if (!await multiPwsh.CanInstallAsync(false, context.CancellationToken))
		{
			throw new RpcException(new Grpc.Core.Status(StatusCode.FailedPrecondition, "PowerShellInstallUnavailable"));
		}
		await multiPwsh.InstallAsync(request.Selector, context.CancellationToken);
		return new PowerShellVersionMutationResponse();
	}

	public override async Task<PowerShellVersionMutationResponse> RemovePowerShellVersion(RemovePowerShellVersionRequest request, ServerCallContext context)
	{
		await RequireAsync(ManagementKind.Environments, "delete", context);
		if (string.IsNullOrWhiteSpace(request.Version))
		{
			throw AdminGrpc.Invalid("RequiredFields");
		}
		IReadOnlyList<PowerShellVersionInfo> versions = await multiPwsh.GetPowerShellVersionsAsync(false, context.CancellationToken);
		// The request is matched against the server's own list, so only a removable entry with the
		// same version and scope is accepted. Both comparisons ignore case, and a null scope
		// counts as "", so a blank request scope matches it.
		if (!versions.Any((PowerShellVersionInfo version) => version.CanRemove && string.Equals(version.Version, request.Version, StringComparison.OrdinalIgnoreCase) && string.Equals(version.Scope ?? "", request.Scope, StringComparison.OrdinalIgnoreCase)))
		{
			throw AdminGrpc.Invalid("RequiredFields");
		}
		// A blank scope is passed on as null.
		await multiPwsh.RemoveAsync(request.Version, string.IsNullOrWhiteSpace(request.Scope) ? null : request.Scope, context.CancellationToken);
		return new PowerShellVersionMutationResponse();
	}

	/// <summary>
	/// Secret variables of type System.String the caller may see: those with no roles, or with a
	/// role the caller holds. The query is lazy and runs on each enumeration.
	/// </summary>
	private IEnumerable<Variable> VaultSecretVariables(ServerCallContext context)
	{
		return from item in database.Get<Variable>()
			where item.Secret && item.Type == "System.String" && (item.Roles == null || !item.Roles.Any() || item.Roles.Any(context.GetHttpContext().User.IsInRole))
			select item;
	}

	private async Task<Vault> SaveVaultAsync(ManagementItem input, Vault? existing, Func<string, bool> changes, ServerCallContext context)
	{
		ManagementVaultSettings managementVaultSettings = input.Vault ?? throw AdminGrpc.Invalid("RequiredFields");
		// Copying keeps the stored vault unchanged if validation below throws; a new vault
		// defaults to type AzureKeyVault.
		Vault vault = existing?.Copy() ?? new Vault
		{
			Type = "AzureKeyVault"
		};
		if (changes("name"))
		{
			vault.Name = input.Resource.Name;
		}
		if (changes("description"))
		{
			vault.Description = input.Description;
		}
		if (changes("vault_uri"))
		{
			vault.VaultUri = managementVaultSettings.VaultUri;
		}
		if (changes("authentication_type"))
		{
			// Enum.TryParse also accepts numeric text, so "99" parses but fails IsDefined and is
			// rejected.
			if (!Enum.TryParse<VaultAuthenticationType>(managementVaultSettings.AuthenticationType, out VaultAuthenticationType result) || !Enum.IsDefined(result))
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			vault.AuthenticationType = result;
		}
		if (changes("tenant_id"))
		{
			vault.TenantId = managementVaultSettings.TenantId;
		}
		if (changes("client_id"))
		{
			vault.ClientId = managementVaultSettings.ClientId;
		}
		if (changes("managed_identity_client_id"))
		{
			vault.ManagedIdentityClientId = Empty(managementVaultSettings.ManagedIdentityClientId);
		}
		if (changes("client_secret_variable"))
		{
			// A blank value clears the setting; a non-blank one must name a secret variable from
			// VaultSecretVariables for this caller.
			if (!string.IsNullOrWhiteSpace(managementVaultSettings.ClientSecretVariable) && !VaultSecretVariables(context).Any((Variable variable) => variable.Name == managementVaultSettings.ClientSecretVariable))
			{
				throw AdminGrpc.Invalid("ClientSecretVariableRequired");
			}
			vault.ClientSecretVariable = Empty(managementVaultSettings.ClientSecretVariable);
		}
		if (!Uri.TryCreate(vault.VaultUri, UriKind.Absolute, out Uri? result2) || result2.Scheme != Uri.UriSchemeHttps)
		{
			throw AdminGrpc.Invalid("VaultUriRequired");
		}
		// Client secret authentication needs a tenant, a client and a secret variable all present
		// after the merge.
		if (vault.AuthenticationType == VaultAuthenticationType.ClientSecret)
		{
			if (string.IsNullOrWhiteSpace(vault.TenantId))
			{
				throw AdminGrpc.Invalid("TenantIdRequired");
			}
			if (string.IsNullOrWhiteSpace(vault.ClientId))
			{
				throw AdminGrpc.Invalid("ClientIdRequired");
			}
			if (string.IsNullOrWhiteSpace(vault.ClientSecretVariable))
			{
				throw AdminGrpc.Invalid("ClientSecretVariableRequired");
			}
		}
		if (existing != null)
		{
			return await vaults.UpdateAsync(vault);
		}
		return await vaults.CreateAsync(vault);
	}

	public override async Task<VaultConfiguration> GetVaultConfiguration(VaultConfigurationRequest request, ServerCallContext context)
	{
		// Reading the script needs update access, not just read.
		await RequireAsync(ManagementKind.Vaults, "update", context);
		FileSystemItem fileContent = await universalConfiguration.GetFileContentAsync(Path.Combine(".universal", "vaults.ps1"));
		return new VaultConfiguration
		{
			Content = fileContent.Content,
			Revision = fileContent.ETag,
			CanUpdate = await CanEditAsync(ManagementKind.Vaults)
		};
	}

	public override async Task<VaultConfiguration> SaveVaultConfiguration(SaveVaultConfigurationRequest request, ServerCallContext context)
	{
		await RequireAsync(ManagementKind.Vaults, "update", context);
		// Permission alone is not enough; the vaults configuration must also be editable.
		if (!(await CanEditAsync(ManagementKind.Vaults)))
		{
			throw ReadOnly();
		}
		// Without a revision there is nothing to check a conflict against, so the save is refused
		// as a conflict.
		if (string.IsNullOrWhiteSpace(request.ExpectedRevision))
		{
			throw new RpcException(new Grpc.Core.Status(StatusCode.Aborted, "EditorConflict"));
		}
		// Only syntax is checked; content that parses is saved without being run.
		Parser.ParseInput(request.Content, out Token[] _, out ParseError[] errors);
		if (errors.Length != 0)
		{
			throw AdminGrpc.Invalid("EditorParseFailed");
		}
		// Last point where cancellation stops the call; the write below is not given the token.
		context.CancellationToken.ThrowIfCancellationRequested();
		string? revision = await universalConfiguration.SetFileContentAsync(Path.Combine(".universal", "vaults.ps1"), context.GetHttpContext().User.Identity?.Name ?? "", new FileSystemItem
		{
			Content = request.Content
		}, request.ExpectedRevision, true);
		// A null revision means the stored file no longer matches ExpectedRevision, which is
		// reported as the same conflict.
		if (revision == null)
		{
			throw new RpcException(new Grpc.Core.Status(StatusCode.Aborted, "EditorConflict"));
		}
		return new VaultConfiguration
		{
			Content = request.Content,
			Revision = revision,
			CanUpdate = true
		};
	}
}
