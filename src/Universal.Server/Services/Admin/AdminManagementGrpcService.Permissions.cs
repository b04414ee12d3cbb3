/*
 * Lists, maps and saves permission entries and maps portal pages, widgets and resources for the
 * admin management gRPC service. Permission listing combines stored permissions with role entries
 * through PermissionRows, then searches, sorts and pages them. Each row on the page is mapped
 * either through MapAsync or into a read-only item built here. Saving merges the changed fields
 * over the existing permission's settings and checks the assignee, resource, access and folder. It
 * then composes an identifier of the form resource/access, inserts or updates, and clears cached
 * claims. Portal mapping loads Avalonia XAML and PowerShell content from the database or from
 * definition files, and blanks resource links that are neither relative nor http(s).
 */
using System.Globalization;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using PowerShellUniversal;
using Microsoft.Extensions.Primitives;
using Daldevel.PowerShellUniversal.Admin.V1;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Services;
using Permission = PowerShellUniversal.Permission;
using PortalPage = PowerShellUniversal.PortalPage;
using PortalComponent = PowerShellUniversal.PortalComponent;
using Identity = PowerShellUniversal.Identity;
using Role = PowerShellUniversal.Role;
using Script = PowerShellUniversal.Script;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    private static (string Resource, string Folder) SplitPermissionResource(string? resource)
    {
        if (resource?.StartsWith(PermissionRolePrefix, StringComparison.Ordinal) == true &&
            resource.EndsWith("/*", StringComparison.Ordinal) &&
            resource.Length > PermissionRolePrefix.Length + 2)
        {
            return ("automation.scripts", StringExtensions.NormalizePath(
                resource[PermissionRolePrefix.Length..^2]) ?? "");
        }
        return (resource ?? "", "");
    }

    /// <summary>
    /// Role-derived rows have no stored Permission, so a temporary one is built from the identifier
    /// alone, letting the resource and folder split still work. Such rows always report assignee
    /// type Role, using row.Assignee. Access is the last '/' segment, so "automation.scripts/read"
    /// gives "read".
    /// </summary>
    private static PermissionSettings PermissionSettingsFor(PermissionRow row, bool canEditRole, bool canRemoveFromRole)
    {
        var value = row.Permission ?? new Permission { Identifier = row.Identifier };
        var (resource, folder) = SplitPermissionResource(value.GetResourceIdentifier());
        return new()
        {
            Key = row.Key,
            AssigneeType = row.Permission != null && value.Identity != null ? "Identity" : "Role",
            Role = row.Permission == null ? row.Assignee : value.Role ?? "",
            Identity = value.Identity?.Name ?? "",
            Identifier = row.Identifier,
            Resource = resource,
            Access = row.Identifier.Split('/').Last(),
            Folder = folder,
            SourceKind = row.Kind.ToString(),
            Source = row.Source,
            Module = row.Module ?? "",
            CanEditRole = canEditRole,
            CanRemoveFromRole = canRemoveFromRole
        };
    }

    /// <summary>
    /// Builds a concurrency token as the uppercase hex SHA-256 of the row's key fields serialized
    /// to JSON. Changing the key, identifier, assignee, source, identity id, role or resource gives
    /// a different token. It is sent as the item's Revision and compared by
    /// CheckPermissionRevision.
    /// </summary>
    private static string PermissionRevision(PermissionRow row)
    {
        var stored = new
        {
            row.Key,
            row.Identifier,
            row.Assignee,
            row.Source,
            Identity = row.Permission?.Identity?.Id,
            row.Permission?.Role,
            row.Permission?.Resource
        };
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(stored))));
    }

    private async Task<ManagementPage> ListPermissionsAsync(ManagementQuery request, ServerCallContext context,
        ManagementCapabilities capabilities)
    {
        // Only these three fields can be sorted on; any other non-empty sort is rejected with the
        // generic RequiredFields error.
        if (!string.IsNullOrWhiteSpace(request.Sort) && request.Sort is not "Assignee" and not "Identifier" and not "Source")
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        CultureInfo culture;
        try
        {
            // The culture only localizes the source labels; an unknown locale name is reported as
            // the same RequiredFields error.
            culture = string.IsNullOrWhiteSpace(request.Locale)
                ? CultureInfo.CurrentUICulture
                : CultureInfo.GetCultureInfo(request.Locale);
        }
        catch (CultureNotFoundException)
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        var rows = PermissionRows.Build(PermissionModels(), database.Get<Role>(), request.DisplayBuiltIn,
            kind => PermissionSourceLabel(kind, culture));
        var query = new TableQueryModel
        {
            SearchText = request.Search,
            SortModel = string.IsNullOrWhiteSpace(request.Sort)
                ? Array.Empty<TableSortModel>()
                : [new TableSortModel
                {
                    FieldName = request.Sort,
                    Direction = request.Descending ? OrderDirection.Descending : OrderDirection.Ascending
                }]
        };
        var filtered = PermissionRows.Query(rows, query);
        var matches = filtered.Items?.ToArray() ?? [];
        // Clamps the requested page to the last page that exists. For example, 25 matches with
        // page size 10 gives (24)/10 = 2, so a request for page 5 returns page 2; with no matches
        // the page is 0.
        var page = Math.Min(request.PageIndex, Math.Max(0, (matches.Length - 1) / request.PageSize));
        var user = context.GetHttpContext().User;
        // The roles read permission is what is passed on as CanEditRole for role-derived rows.
        var canEditRole = await permissions.IsAuthorized(user, "security.roles/read");
        var canUpdateRole = await permissions.IsAuthorized(user, "security.roles/update");
        var rolesEditable = await CanEditAsync(ManagementKind.Roles);
        var result = new ManagementPage { TotalCount = filtered.TotalCount, PageIndex = page };
        // Only the current page is mapped; TotalCount still reports the whole filtered set.
        foreach (var row in matches.Skip(page * request.PageSize).Take(request.PageSize))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            // Stored permissions use the shared mapper, then take the row's localized source label
            // in place of the mapper's value.
            if (row.Permission is not null)
            {
                var item = await MapAsync(row.Permission, ManagementKind.Permissions, context, capabilities);
                item.Permission.Source = row.Source;
                result.Items.Add(item);
            }
            else
            {
                // Role-derived rows are always read-only. They can be deleted only when roles are
                // editable, the row allows removal and the caller may update roles.
                result.Items.Add(new ManagementItem
                {
                    Kind = ManagementKind.Permissions,
                    Resource = new ResourceRef { Id = row.Key, Name = row.Assignee, Revision = PermissionRevision(row) },
                    ReadOnly = true,
                    CanDelete = rolesEditable && row.CanRemoveFromRole && canUpdateRole,
                    SourceModule = row.Module ?? "",
                    Permission = PermissionSettingsFor(row, canEditRole, row.CanRemoveFromRole && canUpdateRole)
                });
            }
        }
        return result;
    }

    private void MapPermission(ManagementItem item, Permission value)
    {
        // The display name is the identity name, falling back to the role name.
        item.Resource.Name = value.Identity?.Name ?? value.Role ?? "";
        // Stored permissions never offer the role edit or remove flags.
        item.Permission = PermissionSettingsFor(PermissionDatabaseRow(value), false, false);
    }

    /// <summary>
    /// Gathers the resource names a permission may target. These are every string value among
    /// Resource's public fields, plus each script resource the caller can read. A script needs both
    /// "&lt;resource&gt;/read" and, if it sets one, its own ReadPermission.
    /// </summary>
    private async Task<List<string>> PermissionResourcesAsync(ServerCallContext context, string? current)
    {
        var user = context.GetHttpContext().User;
        var resources = typeof(Resource).GetFields()
            .Select(field => field.GetValue(null) as string)
            .OfType<string>()
            .ToList();
        foreach (var script in database.Get<Script>())
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(script.FullPath) || string.IsNullOrWhiteSpace(script.Resource))
            {
                continue;
            }
            var resource = script.Resource.Replace('\\', '/');
            var allowed = await permissions.IsAuthorized(user, resource + "/read") &&
                          (string.IsNullOrWhiteSpace(script.ReadPermission) ||
                           await permissions.IsAuthorized(user, script.ReadPermission.Replace('\\', '/')));
            if (allowed)
            {
                resources.Add(resource);
            }
        }
        // Adding the current resource keeps a permission's existing target valid even when the
        // caller could not list it.
        if (!string.IsNullOrWhiteSpace(current))
        {
            resources.Add(current);
        }
        // Duplicates between built-ins, scripts and the current value are removed before the
        // ordinal sort.
        return resources.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
    }

    private IEnumerable<string> PermissionScriptFolders()
    {
        // Only writable script folders with a non-empty path are offered as scopes, sorted.
        return folderService.GetScriptFolders(null, true, true)
            .Where(folder => !folder.ReadOnly && !string.IsNullOrWhiteSpace(folder.Path))
            .Select(folder => folder.Path)
            .Order();
    }

    private async Task AddPermissionChoicesAsync(ManagementOptions result, ServerCallContext context)
    {
        void AddChoices(string key, IEnumerable<string> values) => result.Choices[key] =
            new() { Values = { values } };
        AddChoices("roles", database.Get<Role>().Select(item => item.Name).OfType<string>()
            .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
        // The System identity is left out here, matching SavePermissionAsync, which rejects it as
        // an assignee.
        AddChoices("identities", database.Get<Identity>().Where(item => item.Name != "System")
            .Select(item => item.Name).OfType<string>().Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
        AddChoices("resources", await PermissionResourcesAsync(context, null));
        AddChoices("script_folders", PermissionScriptFolders());
    }

    private async Task<Permission> SavePermissionAsync(ManagementItem input, Permission? existing,
        Func<string, bool> changes, ServerCallContext context)
    {
        // The changes predicate says which fields the client set. Unset fields keep the existing
        // permission's values, or empty defaults when creating.
        var settings = input.Permission ?? throw AdminGrpc.Invalid("RequiredFields");
        var current = existing is null ? new PermissionSettings() :
            PermissionSettingsFor(PermissionDatabaseRow(existing), false, false);
        var assigneeType = changes("assignee_type") ? settings.AssigneeType : current.AssigneeType;
        var roleName = changes("role") ? settings.Role : current.Role;
        var identityName = changes("identity") ? settings.Identity : current.Identity;
        var resource = changes("resource") ? settings.Resource : current.Resource;
        var access = changes("access") ? settings.Access : current.Access;
        // A changed resource with no folder given resets the folder, so an old script folder does
        // not carry over to a new resource.
        var folder = changes("folder") ? settings.Folder : changes("resource") ? "" : current.Folder;
        Identity? identity = null;
        string? role = null;
        if (assigneeType == "Identity")
        {
            if (string.IsNullOrWhiteSpace(identityName) || identityName == "System")
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }
            // The identity must exist under exactly this name; otherwise the save is rejected.
            identity = database.GetTable<Identity>().FirstOrDefault(item => item.Name == identityName) ??
                       throw AdminGrpc.Invalid("RequiredFields");
        }
        else if (assigneeType == "Role")
        {
            if (string.IsNullOrWhiteSpace(roleName))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }
            // The role is stored by the name found in the Roles table; an unknown name is
            // rejected.
            role = database.GetTable<Role>().FirstOrDefault(item => item.Name == roleName)?.Name ??
                   throw AdminGrpc.Invalid("RequiredFields");
        }
        else
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        if (string.IsNullOrWhiteSpace(resource) || string.IsNullOrWhiteSpace(access))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        // The current resource is passed in so that an unchanged target passes even if the caller
        // cannot list it.
        var resources = await PermissionResourcesAsync(context, current.Resource);
        if (!resources.Contains(resource, StringComparer.Ordinal))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        // Access must be one of PermissionAccesses. The one exception is "view", which is accepted
        // only on resources that are not script resources.
        if (!PermissionAccesses.Contains(access) &&
            !(access == "view" && !IsScriptPermissionResource(resource)))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        var composed = resource;
        // Folder scoping applies only to automation.scripts with a folder-scope access and a
        // non-empty folder. That folder must equal the existing one or one of the writable script
        // folders once both are normalized.
        if (resource == "automation.scripts" && IsFolderScopeAccess(access) && !string.IsNullOrWhiteSpace(folder))
        {
            if (!string.Equals(StringExtensions.NormalizePath(folder), StringExtensions.NormalizePath(current.Folder), StringComparison.Ordinal) &&
                !PermissionScriptFolders().Any(path => string.Equals(StringExtensions.NormalizePath(path), StringExtensions.NormalizePath(folder), StringComparison.Ordinal)))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }
            composed = $"{resource}.{folder.Replace('\\', '/').Trim('/')}/*";
        }
        var identifier = $"{composed}/{access}";
        try
        {
            // An ArgumentException from identifier validation is reported to the client as
            // RequiredFields.
            Permission.ValidateIdentifier(identifier);
        }
        catch (ArgumentException)
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        long id;
        if (existing is null)
        {
            var inserted = await database.InsertAsync(new Permission
            {
                Identity = identity,
                Role = role,
                Identifier = identifier,
                Resource = composed,
                Scope = PermissionScope.Resource
            });
            id = inserted.Id;
        }
        else
        {
            id = existing.Id;
            // On update, the identity reference is replaced only when its id differs. Role,
            // identifier and resource are always overwritten, and the scope is left as stored.
            await database.GetTable<Permission>().UpdateAsync(id, stored =>
            {
                if (stored.Identity?.Id != identity?.Id)
                {
                    stored.Identity = identity;
                }
                stored.Role = role;
                stored.Identifier = identifier;
                stored.Resource = composed;
            });
        }
        // Cached claims are cleared after each successful insert or update.
        await publicClient.ClearCachedClaims();
        // Returns the saved permission reloaded through PermissionModels, or NotFound if it is no
        // longer there.
        return PermissionModels().FirstOrDefault(item => item.Id == id) ?? throw AdminGrpc.NotFound("Resource");
    }

    /// <summary>
    /// Requires roles update permission, an editable Roles kind and a non-empty id, checked in that
    /// order. It then deletes the Role whose name equals the id inside the Roles write gate.
    /// </summary>
    private async Task RemoveRolePermissionAsync(ManagementReference reference, ServerCallContext context)
    {
        var user = context.GetHttpContext().User;
        if (!await permissions.IsAuthorized(user, "security.roles/update"))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }
        if (!await CanEditAsync(ManagementKind.Roles))
        {
            throw ReadOnly();
        }
        if (string.IsNullOrWhiteSpace(reference.Id))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        await writeGate.RunAsync(ManagementKind.Roles, async () =>
        {
            // Protected (built-in) roles are never deleted; the result reports whether a row was removed.
            var role = database.Get<Role>().FirstOrDefault(item => item.Name == reference.Id);
            if (role is null || role.BuiltIn) return false;
            await database.DeleteAsync(role);
            return true;
        }, context.CancellationToken);
    }

    private static void CheckPermissionRevision(PermissionRow row, string expected)
    {
        // An empty expected token always counts as a conflict, as does any mismatch; both abort
        // with "EditorConflict".
        if (string.IsNullOrWhiteSpace(expected) || PermissionRevision(row) != expected)
        {
            throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
        }
    }

    private static bool IsPortalKind(ManagementKind kind) => kind is ManagementKind.PortalPages
        or ManagementKind.PortalWidgets or ManagementKind.PortalResources;

    /// <summary>
    /// Offers only the portal tabs the caller can read, and adds tag styles for every portal kind.
    /// </summary>
    private async Task AddPortalOptionsAsync(ManagementOptions options, ManagementKind kind,
        ServerCallContext context)
    {
        var tabs = new ManagementChoiceList();
        foreach (var tab in new[]
                 {
                     ManagementKind.PortalPages,
                     ManagementKind.PortalWidgets,
                     ManagementKind.PortalResources
                 })
        {
            if (await AuthorizedAsync(tab, "read", context))
            {
                tabs.Values.Add(tab.ToString());
            }
        }
        options.Choices["portal_tabs"] = tabs;
        foreach (var tagStyle in database.Get<Tag>())
        {
            options.PortalTagStyles.Add(new VariableTagStyle
            {
                Name = tagStyle.Name ?? "",
                Color = tagStyle.Color ?? "",
                FontColor = tagStyle.FontColor ?? "",
                IconPath = string.IsNullOrWhiteSpace(tagStyle.Icon) ? "" : AdminMenuIcons.GetPath(tagStyle.Icon)
            });
        }
        // Role and tag choice lists are added only for portal pages.
        if (kind != ManagementKind.PortalPages)
        {
            return;
        }
        options.Choices["roles"] = new() { Values = { database.Get<Role>().Select(role => role.Name).OfType<string>() } };
        options.Choices["tags"] = new() { Values = { database.Get<Tag>().Select(tag => tag.Name).OfType<string>() } };
    }

    private void MapPortalPage(ManagementItem item, PortalPage value)
    {
        // Only Avalonia pages load XAML and PowerShell content; other renderers send empty
        // strings.
        var (xaml, powerShell) = value.Type is PortalContentType.Avalonia
            ? ReadAvaloniaContent(value, "pages")
            : ("", "");
        item.Description = value.Description ?? "";
        item.ReadOnly = value.ReadOnly;
        item.SourceModule = value.SourceModule ?? "";
        item.PortalPage = new() { Authentication = value.Authenticated, Renderer = value.Type.ToString(), XamlContent = xaml, PowershellContent = powerShell };
        item.PortalPage.Roles.Add(value.Role ?? []);
        item.PortalPage.Tags.Add(value.Tags ?? []);
        item.PortalPage.Branches.Add(value.AvailableInBranch ?? []);
    }

    private void MapPortalWidget(ManagementItem item, PortalComponent value)
    {
        // Same rule as pages: content is loaded only for Avalonia widgets, under the "widgets"
        // category.
        var (xaml, powerShell) = value.Type is PortalContentType.Avalonia
            ? ReadAvaloniaContent(value, "widgets") : ("", "");
        item.Description = value.Description ?? "";
        item.ReadOnly = value.ReadOnly;
        item.SourceModule = value.SourceModule ?? "";
        item.PortalWidget = new() { Renderer = value.Type.ToString(), XamlContent = xaml, PowershellContent = powerShell };
        item.PortalWidget.Branches.Add(value.AvailableInBranch ?? []);
    }

    /// <summary>
    /// Portal resources are always read-only. Their link is derived from the tag: API links go to
    /// Swagger, PortalPage links go to the escaped page title, and other tags use the stored link.
    /// </summary>
    private static void MapPortalResource(ManagementItem item, PortalResource value)
    {
        item.Description = value.Description ?? "";
        item.ReadOnly = true;
        var link = value.Tag switch
        {
            "API" => $"./swagger/index.html?urls.primaryName={Uri.EscapeDataString(value.Title ?? "")}",
            "PortalPage" => $"./portal/pages/{Uri.EscapeDataString(value.Title ?? "")}",
            "Script" when value.Link is not null && value.Link.StartsWith("./portal/scripts/", StringComparison.Ordinal) =>
                $"./portal/scripts/{string.Join("/", value.Link["./portal/scripts/".Length..].Replace('\\', '/').Split('/').Select(Uri.EscapeDataString))}",
            _ => value.Link ?? ""
        };
        if ((!link.StartsWith("./", StringComparison.Ordinal) || link.Contains('\\') || link.Contains('\r') || link.Contains('\n')) &&
            (!Uri.TryCreate(link, UriKind.Absolute, out var absolute) || absolute.Scheme is not ("http" or "https")))
        {
            link = "";
        }
        item.PortalResource = new()
        {
            Type = value.Tag ?? "",
            Link = link,
            NewWindow = value.NewWindow
        };
        item.PortalResource.Roles.Add(value.Roles ?? []);
        item.PortalResource.Tags.Add(value.Tags ?? []);
    }

    /// <summary>
    /// A missing path or file returns the fallback, or "" when that is null.
    /// </summary>
    private static string ReadPortalFile(string? path, string? fallback) =>
        string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? fallback ?? "" : File.ReadAllText(path);

    /// <summary>
    /// Editable items not from a module read stored content when their type is persisted in the
    /// database. All others read definition files by name under the given category. The root is
    /// resolved from the repository directory and the item's module base.
    /// </summary>
    private (string Xaml, string PowerShell) ReadAvaloniaContent(IConfigurationNameModel item, string category)
    {
        if (!item.ReadOnly && string.IsNullOrWhiteSpace(item.SourceModule))
        {
            if (item is PortalPage portalPage && persistence.IsDatabase<PortalPage>())
            {
                return (portalPage.XamlContent ?? "", portalPage.PowerShellContent ?? "");
            }
            if (item is PortalComponent portalWidget && persistence.IsDatabase<PortalComponent>())
            {
                return (portalWidget.XamlContent ?? "", portalWidget.PowerShellContent ?? "");
            }
        }
        var root = PortalContentFiles.ResolveRoot(configuration.RepositoryDirectory, item.SourceModuleBase);
        var (xaml, powerShell) = PortalDefinitionFiles.Read(fileService, root, category, item.Name);
        return (xaml ?? "", powerShell ?? "");
    }

    private static PortalContentType ParsePortalRenderer(string value)
    {
        // An empty value or "Blazor" gives Blazor and "Avalonia" gives Avalonia, both
        // case-insensitive; any other renderer name is rejected.
        if (string.IsNullOrEmpty(value) || value.Equals("Blazor", StringComparison.OrdinalIgnoreCase))
        {
            return PortalContentType.Blazor;
        }
        if (value.Equals("Avalonia", StringComparison.OrdinalIgnoreCase))
        {
            return PortalContentType.Avalonia;
        }
        throw AdminGrpc.Invalid("Unsupported portal renderer.");
    }
}
