/*
 * Edit-permission checks and record builders for the admin management gRPC service. The builders
 * start from a copy of the existing API documentation or computer group, or a blank record when
 * there is none. They overwrite only the fields the `changes` predicate selects, validate the
 * merged result, and then create or update through the matching store. `CanEditAsync` decides
 * whether a kind may be edited at all.
 */
using System.Management.Automation.Language;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using Computer = PowerShellUniversal.Computer;
using Role = PowerShellUniversal.Role;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    /// <summary>
    /// Returns true whenever the general console editability check passes; otherwise only the
    /// Triggers kind can still be edited, and only under the conditions checked below.
    /// </summary>
    private async Task<bool> CanEditAsync(ManagementKind kind)
    {
        if (await AdminConsoleEditability.CanEditAsync(this.configuration, this.gitSync, this.gitSettings, this.nodeName, this.database))
        {
            return true;
        }

        // With a read-only Git sync, these kinds stay editable on a writable computer that has no deployed version.
        if (kind is not ManagementKind.Triggers
            || !this.gitSync.IsEnabled
            || this.configuration.GetSetting(ConfigurationSetting.Mode) == "Demo"
            || this.configuration.GetSetting(ConfigurationSetting.NoAdmin) == "true")
        {
            return false;
        }

        // Settings are requested with a null computer argument; a null result makes the
        // `SyncBehavior` comparison false, so editing is refused.
        var settings = await this.gitSettings.GetSettingsForComputerAsync(null);
        // The computer record is matched by the current node name; if none is found, the property
        // pattern below fails and the method returns false.
        var computer = this.database.First<Computer>(item => item.Name == this.nodeName.GetNodeName());
        return settings?.SyncBehavior == GitSyncBehavior.OneWay
            && computer is { ReadOnly: false }
            && computer.DeploymentVersion is null;
    }

    private async Task<EndpointDocumentation> BuildEndpointDocumentationAsync(ManagementItem input, EndpointDocumentation? existing, Func<string, bool> changes)
    {
        // Input must carry API documentation settings even when no documentation field is being
        // changed.
        var settings = input.ApiDocumentation ?? throw AdminGrpc.Invalid("RequiredFields");
        // Role is rebuilt with `ToList`, so later changes to `documentation.Role` do not touch the
        // existing record's list.
        var documentation = new EndpointDocumentation
        {
            Id = existing?.Id ?? 0L,
            Name = existing?.Name,
            Description = existing?.Description,
            Url = existing?.Url,
            Authentication = existing?.Authentication ?? false,
            Role = existing?.Role?.ToList(),
            Definition = existing?.Definition,
            Version = existing?.Version,
            ContactName = existing?.ContactName,
            ContactEmail = existing?.ContactEmail,
            ContactUrl = existing?.ContactUrl,
            LicenseName = existing?.LicenseName,
            LicenseUrl = existing?.LicenseUrl,
            TermsOfServiceUrl = existing?.TermsOfServiceUrl,
            ReadOnly = existing?.ReadOnly ?? false,
            Module = existing?.Module,
            SourceModule = existing?.SourceModule,
            SourceModuleBase = existing?.SourceModuleBase,
            Command = existing?.Command
        };

        if (changes("name"))
        {
            documentation.Name = input.Resource.Name?.Trim();
        }

        if (changes("description"))
        {
            documentation.Description = Empty(input.Description);
        }

        if (changes("url"))
        {
            documentation.Url = settings.Url?.Trim();
        }

        if (changes("authentication"))
        {
            documentation.Authentication = settings.Authentication;
        }

        if (changes("roles"))
        {
            // Blank roles are dropped and duplicates removed with the default case-sensitive
            // comparison, e.g. ["Admin", "", "Admin", "admin"] becomes ["Admin", "admin"].
            documentation.Role = settings.Roles.Where(role => !string.IsNullOrWhiteSpace(role)).Distinct().ToList();
        }

        if (changes("version"))
        {
            documentation.Version = Empty(settings.Version);
        }

        if (changes("contact_name"))
        {
            documentation.ContactName = Empty(settings.ContactName);
        }

        if (changes("contact_email"))
        {
            documentation.ContactEmail = Empty(settings.ContactEmail);
        }

        if (changes("contact_url"))
        {
            documentation.ContactUrl = Empty(settings.ContactUrl);
        }

        if (changes("license_name"))
        {
            documentation.LicenseName = Empty(settings.LicenseName);
        }

        if (changes("license_url"))
        {
            documentation.LicenseUrl = Empty(settings.LicenseUrl);
        }

        if (changes("terms_of_service_url"))
        {
            documentation.TermsOfServiceUrl = Empty(settings.TermsOfServiceUrl);
        }

        if (changes("definition"))
        {
            var text = settings.Definition ?? "";
            // The parse is only a syntax check: the bare `[Documentation()]` attribute is replaced
            // case-insensitively with its full name for parsing, but the stored definition keeps
            // the submitted text.
            Parser.ParseInput(text.Replace("[Documentation()]", "[PowerShellUniversal.Documentation()]", StringComparison.OrdinalIgnoreCase), out _, out var errors);
            if (errors.Length != 0)
            {
                throw AdminGrpc.Invalid("EditorParseFailed");
            }

            documentation.Definition = text;
        }

        // The checks from here on run on the merged record, so an unchanged existing URL satisfies
        // the requirement.
        if (string.IsNullOrWhiteSpace(documentation.Url))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        if (!documentation.Url.StartsWith('/'))
        {
            // A relative path gains a leading slash, e.g. "users" becomes "/users".
            documentation.Url = "/" + documentation.Url;
        }

        if (new[] { documentation.ContactUrl, documentation.LicenseUrl, documentation.TermsOfServiceUrl }
            .Any(url => !string.IsNullOrWhiteSpace(url) && !Uri.TryCreate(url, UriKind.Absolute, out _)))
        {
            throw AdminGrpc.Invalid("ApiDocumentationInvalidUrl");
        }

        // Every role must match an existing role name, ignoring case; a null role list counts as
        // empty and passes.
        var knownRoles = this.database.Get<Role>().Select(role => role.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if ((documentation.Role ?? new List<string>()).Any(role => !knownRoles.Contains(role)))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        try
        {
            // Validator failures are rethrown through `AdminGrpc.Invalid` with their message,
            // while cancellation and `RpcException` propagate unchanged.
            this.urlValidator.Validate(documentation);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not RpcException)
        {
            throw AdminGrpc.Invalid(exception.Message);
        }

        // A null `existing` means a new record, which is created; otherwise the record is updated
        // with the copied Id.
        return existing is null
            ? await this.apiDocumentation.CreateAsync((ModelOperationContext<EndpointDocumentation>)documentation)
            : await this.apiDocumentation.UpdateAsync((ModelOperationContext<EndpointDocumentation>)documentation);
    }

    /// <summary>
    /// Same merge-then-persist pattern as the documentation builder, without validation. The name
    /// is taken untrimmed, and the input's `ComputerGroup` section is optional.
    /// </summary>
    private async Task<ComputerGroup> BuildComputerGroupAsync(ManagementItem input, ComputerGroup? existing, Func<string, bool> changes)
    {
        var group = new ComputerGroup
        {
            Id = existing?.Id ?? 0L,
            Name = existing?.Name,
            Description = existing?.Description,
            Tags = existing?.Tags?.ToList(),
            ReadOnly = existing?.ReadOnly ?? false,
            Module = existing?.Module,
            Command = existing?.Command,
            SourceModule = existing?.SourceModule,
            SourceModuleBase = existing?.SourceModuleBase
        };

        if (changes("name"))
        {
            group.Name = input.Resource.Name;
        }

        if (changes("description"))
        {
            group.Description = Empty(input.Description);
        }

        if (changes("tags"))
        {
            // Blank tags are removed but duplicates are kept; if the input has no `ComputerGroup`
            // section, tags become an empty list rather than null.
            group.Tags = input.ComputerGroup?.Tags.Where(tag => !string.IsNullOrWhiteSpace(tag)).ToList() ?? new List<string>();
        }

        return existing is null
            ? await this.computerGroups.CreateAsync((ModelOperationContext<ComputerGroup>)group)
            : await this.computerGroups.UpdateAsync((ModelOperationContext<ComputerGroup>)group);
    }
}
