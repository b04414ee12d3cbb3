/*
 * Applies create-or-update requests from the admin gRPC management service to portal pages, portal
 * widgets and published folders. Each upsert builds a fresh object from the existing record, or
 * from defaults when there is none. It then overwrites only the fields that the changes predicate
 * names, so any field not named keeps its stored value. The merged result is validated and passed
 * to the matching store's CreateAsync when there is no record, or to UpdateAsync otherwise. A
 * missing payload or a failed check raises an AdminGrpc.Invalid error.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using PortalPage = PowerShellUniversal.PortalPage;
using PortalComponent = PowerShellUniversal.PortalComponent;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Role = PowerShellUniversal.Role;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    /// <summary>
    /// A null existing means create. The changes predicate takes a field name such as "roles" and
    /// says whether the request's value replaces the stored one.
    /// </summary>
    private async Task<PortalPage> UpsertPortalPage(ManagementItem input, PortalPage existing, Func<string, bool> changes,
        ServerCallContext context)
    {
        var portalPage = input.PortalPage ?? throw AdminGrpc.Invalid("RequiredFields");

        // Avalonia content is loaded here so it carries over when the request leaves the xaml and
        // PowerShell fields unchanged. Other renderers start with empty strings.
        var (portalPageXaml, portalPagePowerShell) = existing?.Type == PortalContentType.Avalonia
            ? ReadAvaloniaContent(existing, "pages")
            : ("", "");
        // Lists are copied with ToList, so edits to the new page leave the existing record's
        // collections untouched.
        var page = new PortalPage
        {
            Id = existing?.Id ?? 0,
            Name = existing?.Name,
            Description = existing?.Description,
            Authenticated = existing?.Authenticated ?? false,
            Role = existing?.Role?.ToList(),
            Tags = existing?.Tags?.ToList(),
            AvailableInBranch = existing?.AvailableInBranch?.ToList(),
            Component = ClonePortalInstances(existing?.Component),
            ReadOnly = existing?.ReadOnly ?? false,
            Type = existing?.Type ?? PortalContentType.Blazor,
            XamlContent = portalPageXaml,
            PowerShellContent = portalPagePowerShell,
            XamlPath = existing?.XamlPath,
            PowerShellPath = existing?.PowerShellPath,
            Module = existing?.Module,
            SourceModule = existing?.SourceModule,
            SourceModuleBase = existing?.SourceModuleBase,
            Command = existing?.Command,
        };

        if (changes("name")) page.Name = input.Resource.Name;
        if (changes("description")) page.Description = input.Description;
        if (changes("renderer")) page.Type = ParsePortalRenderer(portalPage.Renderer);
        // This check runs after the renderer change, so switching a page to Avalonia applies and
        // validates its content in the same request. Non-Avalonia pages skip content validation
        // entirely.
        if (page.Type == PortalContentType.Avalonia)
        {
            if (changes("xaml_content")) page.XamlContent = existing == null ? Empty(portalPage.XamlContent) : portalPage.XamlContent;
            if (changes("powershell_content")) page.PowerShellContent = portalPage.PowershellContent;
            ValidatePortalCode(page.XamlContent, page.PowerShellContent, false);
        }
        if (changes("authentication")) page.Authenticated = portalPage.Authentication;
        if (changes("roles"))
        {
            // Requested roles are checked against the names of all roles stored in the database.
            ValidatePortalChoices(portalPage.Roles, database.Get<Role>().Select(role => role.Name));
            // An empty role list is stored as null, whereas an empty tag list below is stored as
            // an empty list.
            page.Role = portalPage.Roles.Count == 0 ? null : portalPage.Roles.ToList();
        }
        if (changes("tags"))
        {
            ValidatePortalChoices(portalPage.Tags, database.Get<Tag>().Select(tag => tag.Name));
            page.Tags = [.. portalPage.Tags];
        }
        // This is the last point at which a cancelled call stops before anything is written.
        context.CancellationToken.ThrowIfCancellationRequested();
        // A new page keeps Id 0, while an update carries the copied Id of the stored record.
        return existing == null
            ? await portalPages.CreateAsync(page)
            : await portalPages.UpdateAsync(page);
    }
    private async Task<PortalComponent> UpsertPortalComponent(ManagementItem input, PortalComponent existing, Func<string, bool> changes,
        ServerCallContext context)
    {
        if (input.PortalWidget == null) throw AdminGrpc.Invalid("RequiredFields");
        // Without a name change the stored name is kept. A new widget with no name change gets an
        // empty string.
        var name = changes("name") ? input.Resource.Name : existing?.Name ?? "";
        // Existing widgets cannot be renamed. The ordinal comparison means even a case-only
        // change, such as Chart to chart, is rejected.
        if (existing != null && changes("name") && !string.Equals(name, existing.Name, StringComparison.Ordinal))
            throw AdminGrpc.Invalid("RequiredFields");
        // Rejects names unusable as file names: the dot entries, characters reserved on Windows,
        // control characters, and a trailing dot or space.
        if (name is "." or ".." || name.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0 || name.Any(char.IsControl) || name.EndsWith('.') || name.EndsWith(' '))
            throw AdminGrpc.Invalid("RequiredFields");
        // Non-Avalonia widgets keep their PowerShell through ReadPortalFile, using the stored path
        // or the inline content. Razor content is read the same way below and is never taken from
        // the request in this method.
        var (widgetXaml, widgetPowerShell) = existing?.Type == PortalContentType.Avalonia
            ? ReadAvaloniaContent(existing, "widgets")
            : ("", ReadPortalFile(existing?.PowerShellPath, existing?.PowerShellContent));
        // Each property is copied into a new object, so the saved widget shares no property
        // instances with existing.
        var component = new PortalComponent
        {
            Id = existing?.Id ?? 0,
            Name = name,
            Description = changes("description") ? input.Description : existing?.Description,
            RazorContent = existing?.Type == PortalContentType.Avalonia ? "" : ReadPortalFile(existing?.RazorPath, existing?.RazorContent),
            PowerShellContent = widgetPowerShell,
            RazorPath = existing?.RazorPath,
            PowerShellPath = existing?.PowerShellPath,
            Type = existing?.Type ?? PortalContentType.Blazor,
            XamlContent = widgetXaml,
            XamlPath = existing?.XamlPath,
            AvailableInBranch = existing?.AvailableInBranch?.ToList(),
            Height = existing?.Height ?? 0,
            Width = existing?.Width ?? 0,
            Title = existing?.Title,
            ReadOnly = existing?.ReadOnly ?? false,
            Properties = (existing?.Properties ?? new List<PortalComponentProperty>()).Select(property => new PortalComponentProperty
            {
                Id = property.Id,
                Name = property.Name,
                Description = property.Description,
                Type = property.Type,
                Value = property.Value,
                DefaultValue = property.DefaultValue,
                Required = property.Required
            }).ToList(),
            Module = existing?.Module,
            SourceModule = existing?.SourceModule,
            SourceModuleBase = existing?.SourceModuleBase,
            Command = existing?.Command,
        };
        if (changes("renderer")) component.Type = ParsePortalRenderer(input.PortalWidget.Renderer);
        if (component.Type == PortalContentType.Avalonia)
        {
            if (changes("xaml_content")) component.XamlContent = existing == null ? Empty(input.PortalWidget.XamlContent) : input.PortalWidget.XamlContent;
            if (changes("powershell_content")) component.PowerShellContent = input.PortalWidget.PowershellContent;
            // Validation runs on the merged content, so stored content the request did not touch
            // is checked again too.
            ValidatePortalCode(component.XamlContent, component.PowerShellContent, true);
        }
        context.CancellationToken.ThrowIfCancellationRequested();
        return existing == null
            ? await portalWidgets.CreateAsync(component)
            : await portalWidgets.UpdateAsync(component);
    }
    /// <summary>
    /// This method takes no call context, so unlike the portal upserts it has no cancellation check
    /// before saving.
    /// </summary>
    private async Task<PublishedFolder> UpsertFolder(ManagementItem input, PublishedFolder existing, Func<string, bool> changes)
    {
        var folder = input.PublishedFolder ?? throw AdminGrpc.Invalid("RequiredFields");
        var item = new PublishedFolder
        {
            Id = existing?.Id ?? 0,
            Name = existing?.Name,
            Path = existing?.Path,
            RequestPath = existing?.RequestPath,
            Authentication = existing?.Authentication ?? false,
            DefaultDocument = existing?.DefaultDocument?.ToList(),
            Role = existing?.Role?.ToList(),
            Impersonation = existing?.Impersonation ?? false,
            ReadOnly = existing?.ReadOnly ?? false,
            Module = existing?.Module,
            Command = existing?.Command,
            SourceModule = existing?.SourceModule,
            SourceModuleBase = existing?.SourceModuleBase,
        };
        if (changes("name")) item.Name = input.Resource.Name;
        if (changes("path")) item.Path = Empty(folder.Path);
        if (changes("request_path")) item.RequestPath = Empty(folder.RequestPath);
        if (changes("authentication")) item.Authentication = folder.Authentication;
        // Blank or whitespace-only entries are dropped; for example, ["index.html", " "] stores
        // just index.html.
        if (changes("default_documents")) item.DefaultDocument = [.. folder.DefaultDocuments.Where(document => !string.IsNullOrWhiteSpace(document))];
        if (changes("roles")) item.Role = [.. folder.Roles.Where(role => !string.IsNullOrWhiteSpace(role))];

        // This check comes after merging, so a new folder needs both paths in the request, while
        // an update may omit them and keep the stored ones.
        if (string.IsNullOrWhiteSpace(item.Path) || string.IsNullOrWhiteSpace(item.RequestPath)) throw AdminGrpc.Invalid("RequiredFields");
        // Validator failures become AdminGrpc.Invalid errors that carry their message, while
        // RpcException and OperationCanceledException pass through unchanged.
        try
        {
            urlValidator.Validate(item);
        }
        catch (Exception ex) when (ex is not RpcException and not OperationCanceledException)
        {
            throw AdminGrpc.Invalid(ex.Message);
        }
        // A new folder is created with Id 0; otherwise the copied Id selects the record to update.
        return existing == null
            ? await publishedFolders.CreateAsync(item)
            : await publishedFolders.UpdateAsync(item);
    }
}
