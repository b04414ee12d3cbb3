using System.IO.Compression;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Grpc.Core;
using PowerShellUniversal;
using Universal.Server.Utilities;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Identity = PowerShellUniversal.Identity;
using Permission = PowerShellUniversal.Permission;
using PortalComponent = PowerShellUniversal.PortalComponent;
using PortalPage = PowerShellUniversal.PortalPage;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Role = PowerShellUniversal.Role;
using Tag = PowerShellUniversal.Tag;
using Trigger = PowerShellUniversal.Trigger;
using Vault = PowerShellUniversal.Vault;
using AppToken = PowerShellUniversal.AppToken;

namespace Universal.Server.Services.Admin;

/// <summary>
/// The save and action dispatch of the management service: each kind goes to its own saver, and
/// each action of the protocol's ManagementAction to its handler.
/// </summary>
internal sealed partial class AdminManagementGrpcService
{
    /// <summary>Adds a choice list (for the form's pickers) to the options, without blank or repeated values.</summary>
    private static void Add(ManagementOptions options, string key, IEnumerable<string> values)
    {
        var list = new ManagementChoiceList();
        list.Values.Add((values ?? []).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase));
        options.Choices[key] = list;
    }

    /// <summary>
    /// Creates (no resource id) or updates one item. An update must name the fields it changes in
    /// the update mask, each an editable field of the kind, and the revision it read; names are
    /// unique within a kind, whatever their case.
    /// </summary>
    private async Task<ManagementItem> SaveCoreAsync(SaveManagementRequest request, ServerCallContext context)
    {
        var input = request.Item;
        var create = string.IsNullOrWhiteSpace(input.Resource.Id);
        var existing = create ? null : await FindAsync(new ManagementReference { Kind = input.Kind, Id = input.Resource.Id }, context);
        if (existing is not null)
        {
            var current = await MapAsync(existing, input.Kind, context);
            if (!current.CanUpdate) throw ReadOnly();
            CheckRevision(current, request.ExpectedRevision);
            if ((request.UpdateMask?.Paths.Count ?? 0) == 0) throw AdminGrpc.Invalid("RequiredFields");
        }

        var mask = request.UpdateMask?.Paths.ToHashSet(StringComparer.Ordinal) ?? [];
        var allowed = EditableFields(input.Kind);
        if (mask.Any(path => !allowed.Contains(path))) throw AdminGrpc.Invalid("RequiredFields");
        bool Changes(string path) => create || mask.Contains(path);

        if (input.Kind == ManagementKind.Permissions)
        {
            return await MapAsync(await SavePermissionAsync(input, existing as Permission, Changes, context), input.Kind, context);
        }

        var name = (Changes("name") ? input.Resource.Name : ModelName(existing))?.Trim();
        if (string.IsNullOrWhiteSpace(name)) throw AdminGrpc.Invalid("RequiredFields");
        if (Models(input.Kind).Any(item => ModelId(item) != ModelId(existing) && string.Equals(ModelName(item)?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            throw AdminGrpc.Invalid("ManagementNameMustBeUnique");

        // Computers can only be created here; their other changes are actions.
        object value = input.Kind switch
        {
            ManagementKind.Environments => await SaveEnvironmentAsync(input, existing as ExecutionEnvironment, Changes),
            ManagementKind.Tags => await SaveTagAsync(input, existing as Tag, Changes),
            ManagementKind.Triggers => await SaveTriggerAsync(request, input, existing as Trigger, Changes, context),
            ManagementKind.Roles => await SaveRoleAsync(input, existing as Role, Changes),
            ManagementKind.Identities => SaveIdentity(input, existing as Identity, Changes, request, context),
            ManagementKind.Computers when create => await SaveComputerAsync(input),
            ManagementKind.ComputerGroups => await BuildComputerGroupAsync(input, existing as ComputerGroup, Changes),
            ManagementKind.PublishedFolders => await UpsertFolder(input, existing as PublishedFolder, Changes),
            ManagementKind.Vaults => await SaveVaultAsync(input, existing as Vault, Changes, context),
            ManagementKind.RateLimits => await SaveRateLimitAsync(input, existing as RateLimitRule, Changes, context.CancellationToken),
            ManagementKind.ApiDocumentation => await BuildEndpointDocumentationAsync(input, existing as EndpointDocumentation, Changes),
            ManagementKind.PortalPages => await UpsertPortalPage(input, existing as PortalPage, Changes, context),
            ManagementKind.PortalWidgets => await UpsertPortalComponent(input, existing as PortalComponent, Changes, context),
            ManagementKind.Middleware => await SaveMiddlewareAsync(input, existing as PowerShellMiddleware, Changes),
            _ => throw AdminGrpc.Invalid("RequiredFields")
        };
        return await MapAsync(value, input.Kind, context);
    }

    /// <summary>
    /// Rate-limit rules are kept where the persistence policy says: database rules inside a
    /// tracked change, others through the configuration files. The limits in force are refreshed
    /// after the write.
    /// </summary>
    private async Task<RateLimitRule> SaveRateLimitAsync(ManagementItem input, RateLimitRule existing, Func<string, bool> changes, CancellationToken cancellationToken)
    {
        var settings = input.RateLimit ?? throw AdminGrpc.Invalid("RequiredFields");
        var rule = CopyRateLimit(existing);
        if (changes("name")) rule.Name = input.Resource.Name.Trim();
        var (method, url) = SplitRateLimitEndpoint(rule.Endpoint);
        if (changes("method")) method = settings.Method;
        if (changes("url")) url = settings.Url;
        rule.Endpoint = JoinRateLimitEndpoint(method, url);
        if (changes("limit")) rule.Limit = settings.Limit;
        if (changes("period_seconds")) rule.Period = TimeSpan.FromSeconds(settings.PeriodSeconds);
        if (rule.Limit < 1 || rule.Period <= TimeSpan.Zero || string.IsNullOrWhiteSpace(rule.Endpoint)) throw AdminGrpc.Invalid("RequiredFields");

        var identity = await identities.GetIdentityAsync();
        if (persistence.IsDatabase<RateLimitRule>())
        {
            var saved = rule;
            await universalConfiguration.ExecuteChangeAsync(existing, rule, identity, async token =>
            {
                token.ThrowIfCancellationRequested();
                if (existing is null) saved = await database.InsertAsync(rule); else await database.UpdateAsync(rule);
            }, cancellationToken);
            rateLimitOptions.Refresh();
            return saved;
        }

        var result = await universalConfiguration.WriteAndSyncAsync(rule, identity);
        if (!result.Success) throw AdminGrpc.Invalid(string.IsNullOrWhiteSpace(result.Error) ? "RequiredFields" : result.Error);
        rateLimitOptions.Refresh();
        return database.Get<RateLimitRule>().FirstOrDefault(item => string.Equals(item.Name, rule.Name, StringComparison.OrdinalIgnoreCase)) ?? rule;
    }

    /// <summary>
    /// Runs one action on one item: computer tags, maintenance and read-only flags, the files of a
    /// published folder, and clearing the cached claims. Actions this server does not carry out
    /// answer Unimplemented.
    /// </summary>
    public override async Task<ManagementActionResponse> Invoke(ManagementActionRequest request, ServerCallContext context)
    {
        var reference = request.Reference ?? throw AdminGrpc.Invalid("RequiredFields");
        var result = new ManagementActionResponse();
        switch (request.Action)
        {
            case ManagementAction.AddComputerTag or ManagementAction.RemoveComputerTag or ManagementAction.SetComputerMaintenance or ManagementAction.SetComputerReadOnly
                when reference.Kind == ManagementKind.Computers:
                await InvokeComputerAsync(request, reference, context);
                break;
            case ManagementAction.ListFolder or ManagementAction.ReadFile or ManagementAction.UploadFile or ManagementAction.CreateFolder
                or ManagementAction.DeletePath or ManagementAction.RenamePath when reference.Kind == ManagementKind.PublishedFolders:
                await InvokePublishedFolderAsync(request, reference, result, context);
                break;
            case ManagementAction.ClearClaims:
                await RequireAsync(ManagementKind.Identities, "update", context);
                await publicClient.ClearCachedClaims();
                break;
            default:
                throw AdminGrpc.Unimplemented(request.Action.ToString());
        }

        return result;
    }

    /// <summary>The folder a request names and the full path of a file or folder below it.</summary>
    private (PublishedFolder Folder, string Root, string Path) FolderPath(ManagementReference reference, string relative)
    {
        var folder = (PublishedFolder)Find(reference);
        var root = PublishedFolderFiles.GetRoot(folder, configuration);
        return (folder, root, ResolveFolderPath(root, relative));
    }

    private Task<bool> ReadPublishedFolderFile(ManagementReference reference, ManagementActionRequest request, ManagementActionResponse result)
    {
        var (_, _, path) = FolderPath(reference, request.Value);
        var info = new FileInfo(path);
        if (!info.Exists) throw AdminGrpc.NotFound("File");
        if (info.Length > MaxFolderFileReadBytes) throw new RpcException(new Status(StatusCode.ResourceExhausted, "FileTooLarge"));
        result.Text = File.ReadAllText(path);
        return Task.FromResult(true);
    }

    private async Task<bool> SavePublishedFolderFile(ManagementReference reference, ManagementActionRequest request)
    {
        ValidateFileName(request.FileName);
        var (folder, root, directory) = FolderPath(reference, request.Value);
        using var content = new MemoryStream(request.Data.ToByteArray());
        var written = await PublishedFolderFiles.WriteAsync(folder, root, Path.GetRelativePath(root, Path.Combine(directory, request.FileName)),
            content, (await identities.GetIdentityAsync())?.Name, configuration, gitSync, universalConfiguration, folderFiles);
        return written switch
        {
            PublishedFolderWriteResult.Written => true,
            PublishedFolderWriteResult.ReadOnly => throw ReadOnly(),
            PublishedFolderWriteResult.TooLarge => throw new RpcException(new Status(StatusCode.ResourceExhausted, "FileTooLarge")),
            _ => throw AdminGrpc.Invalid("RequiredFields")
        };
    }

    private Task<bool> CreatePublishedFolderDirectory(ManagementReference reference, ManagementActionRequest request)
    {
        ValidateFileName(request.FileName);
        var (_, _, directory) = FolderPath(reference, request.Value);
        Directory.CreateDirectory(Path.Combine(directory, request.FileName));
        return Task.FromResult(true);
    }

    private Task<bool> DeletePublishedFolderItem(ManagementReference reference, ManagementActionRequest request)
    {
        var (_, root, path) = FolderPath(reference, request.Value);
        if (string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(root), StringComparison.Ordinal)) throw AdminGrpc.Invalid("RequiredFields");
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
        else throw AdminGrpc.NotFound("File");
        return Task.FromResult(true);
    }

    private Task<bool> RenamePublishedFolderItem(ManagementReference reference, ManagementActionRequest request)
    {
        ValidateFileName(request.FileName);
        var (_, _, path) = FolderPath(reference, request.Value);
        var target = Path.Combine(Path.GetDirectoryName(path)!, request.FileName);
        if (Directory.Exists(path)) Directory.Move(path, target);
        else if (File.Exists(path)) File.Move(path, target);
        else throw AdminGrpc.NotFound("File");
        return Task.FromResult(true);
    }

    /// <summary>Adds the named files and folders of a directory (folders with their contents) to the archive.</summary>
    private static void AddFolderFiles(ZipArchive archive, DirectoryInfo directory, ISet<string> names)
    {
        if (!directory.Exists) throw AdminGrpc.NotFound("Folder");
        foreach (var name in names)
        {
            ValidateFileName(name);
            var path = Path.Combine(directory.FullName, name);
            if (File.Exists(path))
            {
                archive.CreateEntryFromFile(path, name);
            }
            else if (Directory.Exists(path))
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    archive.CreateEntryFromFile(file, Path.GetRelativePath(directory.FullName, file).Replace(Path.DirectorySeparatorChar, '/'));
                }
            }
            else
            {
                throw AdminGrpc.NotFound("File");
            }
        }
    }
}

internal sealed partial class AdminManagementGrpcService
{
    /// <summary>
    /// One page (page index from 0) of the app tokens whose identity, role or description holds
    /// the search text, newest first.
    /// </summary>
    private static QueryResult<AppToken> AppTokenPage(IQueryable<AppToken> query, string search, int pageSize, int pageIndex)
    {
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(token => (token.Identity != null && token.Identity.Name.Contains(search))
                || (token.Role != null && token.Role.Contains(search))
                || (token.Description != null && token.Description.Contains(search)));
        }

        var size = Math.Clamp(pageSize, 1, AdminGrpc.MaximumPageSize);
        return new QueryResult<AppToken>
        {
            TotalCount = query.Count(),
            Items = query.OrderByDescending(token => token.Id).Skip(Math.Max(0, pageIndex) * size).Take(size).ToList()
        };
    }
}

/// <summary>Who may grant which app tokens.</summary>
internal static class AppTokenSecurity
{
    /// <summary>
    /// Administrators may grant any token. Anyone else only a token for themselves, and only with
    /// roles they hold.
    /// </summary>
    internal static bool CanGrant(System.Security.Claims.ClaimsPrincipal user, Identity caller, Identity target, IEnumerable<string> roles, IEnumerable<string> callerRoles)
    {
        if (user.IsInRole("Administrator"))
        {
            return true;
        }

        var held = new HashSet<string>(callerRoles ?? UniversalAutomation.ClaimsPrincipalExtensions.GetRoles(user), StringComparer.OrdinalIgnoreCase);
        return caller is not null && string.Equals(caller.Name, target?.Name, StringComparison.OrdinalIgnoreCase)
            && roles.All(held.Contains);
    }
}

internal static class ComputerDeletion
{
    /// <summary>
    /// A server node may be removed only while offline and not the last server; other computers
    /// always.
    /// </summary>
    internal static bool CanDelete(this Computer computer, int serverCount) =>
        computer.Type != ComputerType.Server || (computer.Status == ComputerStatus.Offline && serverCount > 1);
}
