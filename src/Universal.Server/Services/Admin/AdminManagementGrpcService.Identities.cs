/*
 * Applies admin edits to execution environments, identities, computers and middleware, and serves
 * published-folder listing, file actions and zip downloads. Each Save method takes the request
 * item, the stored record (null when creating) and a `changes` predicate naming the fields the
 * request touches. Only those fields are copied onto a working object, then the merged result is
 * validated as a whole before it is created or updated. Identity saves first pass
 * AuthorizeIdentityEdit. Computer and published-folder actions check a permission verb through
 * RequireAsync, then do their work inside `writeGate`.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Buffers;
using System.Data;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using AntDesign.TableModels;
using AntDesign;
using Cronos;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Grpc.Core;
using Hangfire;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Git;
using PowerShellUniversal.Platform;

using Universal.Server.Middleware;
using Universal.Server.Utilities;
using UniversalAutomation;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Role = PowerShellUniversal.Role;
using Identity = PowerShellUniversal.Identity;
using Trigger = PowerShellUniversal.Trigger;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Permission = PowerShellUniversal.Permission;
using Tag = PowerShellUniversal.Tag;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    /// <summary>
    /// Works on a clone of the stored environment, or on a new one, so fields the request leaves
    /// out keep their stored values. Validation at the end sees the merged object rather than only
    /// the incoming fields.
    /// </summary>
    async Task<ExecutionEnvironment> SaveEnvironmentAsync(ManagementItem input, ExecutionEnvironment existing, Func<string, bool> changes)
    {
        // A missing environment payload is rejected at once, even when only the name or
        // description is being changed.
        var value = input.Environment ?? throw AdminGrpc.Invalid("RequiredFields");
        var environment = existing?.Clone() ?? new ExecutionEnvironment();

        // The id always comes from the stored record and never from the request; a new environment
        // starts at 0.
        environment.Id = existing?.Id ?? 0;

        if (changes("name"))
        {
            environment.Name = input.Resource.Name;
        }

        if (changes("description"))
        {
            environment.Description = input.Description;
        }

        if (changes("type"))
        {
            // Enum.TryParse also accepts numeric strings such as "42" that name no member, so
            // IsDefined rejects those. Parsing here is case-sensitive, unlike the middleware type
            // at the end of the file.
            if (!Enum.TryParse(value.Type, out EnvironmentType type) || !Enum.IsDefined(type))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            environment.Type = type;
        }

        if (changes("powershell_version"))
        {
            // Empty turns a blank or whitespace string into null, so clearing the field stores no
            // value instead of an empty string.
            environment.PowerShellVersion = Empty(value.PowershellVersion);
        }

        if (changes("virtual"))
        {
            environment.Virtual = value.Virtual;
        }

        if (changes("minimal"))
        {
            environment.Minimal = value.Minimal;
        }

        if (changes("disabled"))
        {
            environment.Disabled = value.Disabled;
        }

        if (changes("path"))
        {
            environment.Path = value.Path;
        }

        if (changes("arguments"))
        {
            environment.Arguments = value.Arguments;
        }

        if (changes("container_image_url"))
        {
            environment.ContainerImageUrl = Empty(value.ContainerImageUrl);
        }

        if (changes("container_image_tag"))
        {
            environment.ContainerImageTag = Empty(value.ContainerImageTag);
        }

        if (changes("container_pull"))
        {
            environment.ContainerPull = value.ContainerPull;
        }

        if (changes("modules"))
        {
            // ToList gives the environment its own list instead of the request's repeated field.
            environment.Modules = value.Modules.ToList();
        }

        if (changes("variables"))
        {
            environment.Variables = value.Variables.ToList();
        }

        if (changes("module_paths"))
        {
            environment.PSModulePath = value.ModulePaths.ToList();
        }

        if (changes("disable_implicit_win_compat"))
        {
            environment.DisableImplicitWinCompat = value.DisableImplicitWinCompat;
        }

        if (changes("max_runspaces"))
        {
            environment.MaxRunspaces = value.MaxRunspaces;
        }

        if (changes("saturation_threshold"))
        {
            environment.RunspaceSaturationWarningThresholdPercent = value.SaturationThreshold;
        }

        if (changes("saturation_duration"))
        {
            environment.RunspaceSaturationWarningDurationSeconds = value.SaturationDuration;
        }

        if (changes("max_virtual_memory"))
        {
            environment.MaxVirtualMemory = value.MaxVirtualMemory;
        }

        if (changes("persistent_runspace"))
        {
            environment.PersistentRunspace = value.PersistentRunspace;
        }

        if (changes("startup_scripts"))
        {
            environment.StartupScript = value.StartupScripts.ToList();
        }

        if (changes("process_startup_script"))
        {
            environment.ProcessStartupScript = Empty(value.ProcessStartupScript);
        }

        if (changes("credential"))
        {
            environment.Credential = Empty(value.Credential);
        }

        if (changes("verb"))
        {
            environment.Verb = Empty(value.Verb);
        }

        if (changes("recycle_schedule"))
        {
            environment.RecycleSchedule = Empty(value.RecycleSchedule);
        }

        // These checks run on merged values. A request that changes only max_runspaces is still
        // rejected when a threshold kept from the stored record is out of range. The threshold
        // must lie in 1..100, so 0 or 101 fails. A container also needs a PowerShell version, and
        // because Empty maps "  " to null, a blank version fails here.
        if (environment.MaxRunspaces < 1
            || environment.RunspaceSaturationWarningThresholdPercent is < 1 or > 100
            || environment.RunspaceSaturationWarningDurationSeconds < 1
            || environment.MaxVirtualMemory < 0
            || (environment.Type == EnvironmentType.Container && string.IsNullOrWhiteSpace(environment.PowerShellVersion)))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }

        // The schedule is parsed only to check it; CronFormatException becomes a specific error
        // code. For example, "0 3 * * *" parses and "every night" throws.
        if (!string.IsNullOrWhiteSpace(environment.RecycleSchedule))
        {
            try
            {
                CronExpression.Parse(environment.RecycleSchedule);
            }
            catch (CronFormatException)
            {
                throw AdminGrpc.Invalid("CronInvalidExpression");
            }
        }

        // Whether a stored record was passed decides between create and update.
        return existing == null
            ? await environments.CreateAsync(environment)
            : await environments.UpdateAsync(environment);
    }

    /// <summary>
    /// Authorization runs before any field is applied, so a denied call changes nothing. A new
    /// Identity is built with the listed fields carried over from the stored record, and Source
    /// defaults to Internal when creating.
    /// </summary>
    Identity SaveIdentity(ManagementItem input, Identity existing, Func<string, bool> changes, SaveManagementRequest request, ServerCallContext context)
    {
        var value = input.Identity ?? throw AdminGrpc.Invalid("RequiredFields");

        AuthorizeIdentityEdit(value, existing, changes, request, context);

        var identity = new Identity
        {
            Id = existing?.Id ?? 0,
            Name = existing?.Name,
            RoleName = existing?.RoleName,
            CredentialVault = existing?.CredentialVault,
            Source = existing?.Source ?? IdentitySource.Internal,
            Settings = existing?.Settings,
            Theme = existing?.Theme,
            JobColumns = existing?.JobColumns,
            JobStatuses = existing?.JobStatuses,
            PasswordLastSet = existing?.PasswordLastSet,
            System = existing?.System ?? false,
            ExcludedScripts = existing?.ExcludedScripts,
            SelectedScripts = existing?.SelectedScripts,
            DaldevelAccount = existing?.DaldevelAccount ?? false
        };

        if (changes("name"))
        {
            identity.Name = input.Resource.Name;
        }

        if (changes("roles"))
        {
            // Role names are matched ordinally, so case matters, and a stored role with a null
            // name becomes "". One unknown role rejects the whole request.
            var roles = database.Get<Role>().Select(item => item.Name ?? "").ToHashSet(StringComparer.Ordinal);
            if (value.Roles.Any(role => !roles.Contains(role)))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            // An empty role list is stored as null, not as an empty collection.
            identity.Roles = value.Roles.Count == 0 ? null : value.Roles;
        }

        if (changes("local_account"))
        {
            identity.LocalAccount = value.LocalAccount;
        }

        // The vault is updated only for local accounts. Otherwise CredentialVault keeps its
        // existing value. The vault name must exactly match a vault known to the secret manager.
        if (identity.LocalAccount && changes("vault"))
        {
            if (!secrets.GetVaults().Any(vault => vault.Name == value.Vault))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            identity.CredentialVault = value.Vault;
        }

        // A password is accepted only when the mask includes "password", the identity is a local
        // account and the complexity check passes. All three failures give the same error code.
        if (request.HasPassword)
        {
            if (!changes("password")
                || !identity.LocalAccount
                || !identities.ValidatePasswordComplexity(request.Password))
            {
                throw AdminGrpc.Invalid("PasswordsNotComplexEnough");
            }

            identity.Password = request.Password;
        }

        // A local account needs a password in the same request when it is new, is becoming local,
        // is renamed, or changes vault. Names compare ordinally, so renaming "alice" to "Alice"
        // counts as a change. Without a password that request is rejected.
        var credentialChanged = identity.LocalAccount
            && (existing == null
                || !existing.LocalAccount
                || !string.Equals(identity.Name, existing.Name, StringComparison.Ordinal)
                || !string.Equals(identity.CredentialVault, existing.CredentialVault, StringComparison.Ordinal));

        if (credentialChanged && !request.HasPassword)
        {
            throw AdminGrpc.Invalid("PasswordsNotComplexEnough");
        }

        // On create the result of CreateIdentity is returned; on update the built object itself is
        // returned.
        if (existing == null)
        {
            return identities.CreateIdentity(identity);
        }

        identities.UpdateIdentity(identity);
        return identity;
    }

    /// <summary>
    /// Integrated calls and callers in the Administrator role skip every check below. Anyone else
    /// cannot touch system identities, may only grant roles they hold, and may change the name, the
    /// local-account flag or the password of an existing identity only when it is their own.
    /// </summary>
    void AuthorizeIdentityEdit(ManagementIdentitySettings value, Identity existing, Func<string, bool> changes, SaveManagementRequest request, ServerCallContext context)
    {
        var user = context.GetHttpContext().User;
        var current = integratedRequestContextAccessor.Current;
        if (IsIntegratedCall(context) || user.IsInRole("Administrator"))
        {
            return;
        }

        // An identity is locked when it is flagged System or when its name is "System" in any
        // case.
        if (existing != null && (existing.System || string.Equals(existing.Name, "System", StringComparison.OrdinalIgnoreCase)))
        {
            throw IdentityEditDenied();
        }

        if (changes("roles"))
        {
            // Only roles newly added by the request are checked. Example: stored [Reader], request
            // [Reader, Operator]; the caller must be in Operator but not in Reader. Matching
            // ignores case.
            var held = new HashSet<string>(existing?.Roles ?? [], StringComparer.OrdinalIgnoreCase);
            if (value.Roles.Where(role => !held.Contains(role)).Any(role => !user.IsInRole(role)))
            {
                throw IdentityEditDenied();
            }
        }

        // Editing the login name or the local-account flag of an existing identity, or setting its
        // password, is allowed only for the identity itself. The caller matches if the name equals
        // either the HTTP user's name or the name of the ambient integrated request context's user, ignoring case.
        var privilegedEdit = IsCaller(existing?.Name, user.Identity?.Name) || IsCaller(existing?.Name, current?.Identity?.Name);
        // For a new identity privilegedEdit is always false, because IsCaller needs a non-blank
        // name. The existing != null guard is what lets creation set these fields.
        if (existing != null && (changes("name") || changes("local_account")) && !privilegedEdit)
        {
            throw IdentityEditDenied();
        }

        // Setting a password while creating an identity is not restricted here; only a password on
        // an existing identity requires being that identity.
        if (request.HasPassword && existing != null && !privilegedEdit)
        {
            throw IdentityEditDenied();
        }
    }

    /// <summary>
    /// A blank stored name never matches, so a missing name cannot match an equally blank caller
    /// name.
    /// </summary>
    static bool IsCaller(string identity, string caller)
    {
        return !string.IsNullOrWhiteSpace(identity)
            && string.Equals(identity, caller, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both conditions must hold: the integrated host marker service must be registered, and the
    /// request must carry the header psu-integrated with the exact value "true". A client sending
    /// the header to a host without the marker is not treated as integrated.
    /// </summary>
    static bool IsIntegratedCall(ServerCallContext context)
    {
        var httpContext = context.GetHttpContext();
        return httpContext.RequestServices.GetService<PowerShellUniversal.Services.IntegratedGrpcHostMarker>() != null
            && context.RequestHeaders.Any(header => header.Key == "psu-integrated" && header.Value == "true");
    }

    /// <summary>
    /// All identity-edit denials use PermissionDenied with the same message, so callers cannot tell
    /// which rule failed.
    /// </summary>
    static RpcException IdentityEditDenied()
    {
        return new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    /// <summary>
    /// Maps null, empty or whitespace strings to null and returns anything else unchanged.
    /// </summary>
    static string Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// The cache query is scoped to the caller's security context. A search term is wrapped in
    /// wildcards, so "abc" becomes "*abc*"; a blank search sends a null key.
    /// </summary>
    async Task<IEnumerable<CacheItem>> CacheModelsAsync(ServerCallContext context, string search)
    {
        using var scope = authCache.CreateContextScope(context.GetHttpContext().User);
        var items = await cache.GetCacheDataAsync(new CacheItem
        {
            SecurityContextId = scope.Context.Id,
            Key = string.IsNullOrWhiteSpace(search) ? null : $"*{search}*"
        }, false);

        // ToList materialises the results while the context scope is still undisposed.
        return items.ToList();
    }

    /// <summary>
    /// Only the name comes from the request; a new computer starts as a plain Computer in Offline
    /// status.
    /// </summary>
    async Task<Computer> SaveComputerAsync(ManagementItem input)
    {
        var computer = new Computer
        {
            Name = input.Resource.Name,
            Type = ComputerType.Computer,
            Status = ComputerStatus.Offline
        };

        return await database.InsertAsync(computer);
    }

    async Task InvokeComputerAsync(ManagementActionRequest request, ManagementReference reference, ServerCallContext context)
    {
        // The update permission is checked before entering the write gate. Lookup and every change
        // then run inside the gate.
        await RequireAsync(reference.Kind, "update", context);
        await writeGate.RunAsync(async () =>
        {
            var computer = (Computer)Find(reference);

            switch (request.Action)
            {
                case ManagementAction.AddComputerTag:
                    // The trimmed text is used as both the tag name and its value, so " prod " is
                    // stored as "prod".
                    var value = request.Value?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        throw AdminGrpc.Invalid("RequiredFields");
                    }
                    await database.InsertAsync(new ComputerTag { Computer = computer, Name = value, Value = value });
                    break;
                case ManagementAction.RemoveComputerTag:
                    // The id is looked up only among this computer's own tags, so an id that
                    // belongs to another computer gives NotFound. Static tags cannot be removed.
                    var id = AdminGrpc.ParseId(request.Value, "id");
                    var tag = computer.Tags?.FirstOrDefault(item => item.Id == id) ?? throw AdminGrpc.NotFound("Resource");
                    if (tag.Static)
                    {
                        throw ReadOnly();
                    }
                    await database.DeleteAsync(tag);
                    break;
                case ManagementAction.SetComputerMaintenance:
                    computer.Maintenance = request.Enabled;
                    await database.UpdateAsync(computer);
                    break;
                case ManagementAction.SetComputerReadOnly:
                    // The read-only flag can be set only on Server-type computers.
                    if (computer.Type != ComputerType.Server)
                    {
                        throw AdminGrpc.Invalid("RequiredFields");
                    }
                    computer.ReadOnly = request.Enabled;
                    await database.UpdateAsync(computer);
                    break;
                default:
                    throw AdminGrpc.Invalid("RequiredFields");
            }

            return true;
        }, context.CancellationToken);
    }

    async Task InvokePublishedFolderAsync(ManagementActionRequest request, ManagementReference reference, ManagementActionResponse result, ServerCallContext context)
    {
        // Each action needs its own verb. Listing needs get and reading needs download. Upload,
        // create folder and rename all need upload, and delete needs delete.
        switch (request.Action)
        {
            case ManagementAction.ListFolder:
                await RequireAsync(ManagementKind.PublishedFolders, "get", context);
                // Listing runs from the repository root, outside the write gate, so the request path is
                // relative to the root and not to the referenced folder.
                ListFolder(configuration.RepositoryDirectory, request.Value, result);
                break;
            case ManagementAction.ReadFile:
                await RequireAsync(ManagementKind.PublishedFolders, "download", context);
                await writeGate.RunAsync(() => ReadPublishedFolderFile(reference, request, result), context.CancellationToken);
                break;
            case ManagementAction.UploadFile:
                await RequireAsync(ManagementKind.PublishedFolders, "upload", context);
                await writeGate.RunAsync(() => SavePublishedFolderFile(reference, request), context.CancellationToken);
                break;
            case ManagementAction.CreateFolder:
                await RequireAsync(ManagementKind.PublishedFolders, "upload", context);
                await writeGate.RunAsync(() => CreatePublishedFolderDirectory(reference, request), context.CancellationToken);
                break;
            case ManagementAction.DeletePath:
                await RequireAsync(ManagementKind.PublishedFolders, "delete", context);
                await writeGate.RunAsync(() => DeletePublishedFolderItem(reference, request), context.CancellationToken);
                break;
            case ManagementAction.RenamePath:
                await RequireAsync(ManagementKind.PublishedFolders, "upload", context);
                await writeGate.RunAsync(() => RenamePublishedFolderItem(reference, request), context.CancellationToken);
                break;
            default:
                throw AdminGrpc.Invalid("RequiredFields");
        }
    }

    /// <summary>
    /// The zip is built in memory inside the write gate and streamed after the gate returns, so
    /// sending never runs inside the gate.
    /// </summary>
    public override async Task DownloadFolderFiles(DownloadFolderFilesRequest request, IServerStreamWriter<FileChunk> responseStream, ServerCallContext context)
    {
        await RequireAsync(ManagementKind.PublishedFolders, "download", context);
        var bytes = await writeGate.RunAsync(async () =>
        {
            var folder = (PublishedFolder)Find(new ManagementReference
            {
                Kind = ManagementKind.PublishedFolders,
                Id = request.Reference?.Id ?? ""
            });
            // Requested names are matched ignoring case and duplicates collapse. An empty list, or
            // any blank name, rejects the request.
            var names = request.Paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0 || names.Any(name => string.IsNullOrWhiteSpace(name)))
            {
                throw AdminGrpc.Invalid("RequiredFields");
            }

            var root = configuration.RepositoryDirectory;
            // The folder's path is resolved under the repository root, and a path that fails the
            // containment check is rejected.
            var full = ResolveFolderPath(root, folder.Path ?? "");
            using var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive finishes the zip, so ToArray must come after this block.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                AddFolderFiles(archive, new DirectoryInfo(full), names);
            }
            return stream.ToArray();
        }, context.CancellationToken);

        // Sends at most 1 MiB per message. For example, 2.5 MiB goes out as chunks of 1 MiB, 1 MiB
        // and 0.5 MiB.
        var offset = 0;
        while (offset < bytes.Length)
        {
            var count = Math.Min(1024 * 1024, bytes.Length - offset);
            await responseStream.WriteAsync(new FileChunk
            {
                Data = ByteString.CopyFrom(bytes, offset, count)
            });
            offset += count;
        }
    }

    /// <summary>
    /// Rejects ".", "..", '/', '\\' and ':' on every platform, on top of the platform's own invalid
    /// file-name characters, so a name cannot point to another directory.
    /// </summary>
    static void ValidateFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(['/', '\\', ':']) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
    }

    /// <summary>
    /// A blank relative path means the root itself. A candidate is rejected when the utility does
    /// not resolve it as contained in root or resolves it to null.
    /// </summary>
    static string ResolveFolderPath(string root, string relative)
    {
        var candidate = string.IsNullOrWhiteSpace(relative) ? root : Path.Combine(root, relative);
        if (!FileSystemPathUtilities.TryResolveContainedFileSystemPath(root, candidate, out var path) || path == null)
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        return path;
    }

    /// <summary>
    /// The column headers are added first, so a missing directory still returns headers with no
    /// rows. Directories come before files, each sorted by name ignoring case.
    /// </summary>
    static void ListFolder(string root, string relative, ManagementActionResponse result)
    {
        result.Columns.Add(new[] { "Name", "Type", "Size", "Modified" });
        var path = ResolveFolderPath(root, relative);
        var directory = new DirectoryInfo(path);
        if (!directory.Exists)
        {
            return;
        }
        // The root is resolved through the same routine so GetRelativePath compares like forms.
        // Keys use '/' on every platform, so root/Scripts/a.ps1 becomes "Scripts/a.ps1". Times are
        // UTC in round-trip "O" format.
        var rootPath = ResolveFolderPath(root, null);
        foreach (var item in directory.EnumerateDirectories().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            result.Rows.Add(new ManagementDetailRow
            {
                Key = Path.GetRelativePath(rootPath, item.FullName).Replace(Path.DirectorySeparatorChar, '/'),
                Values = { item.Name, "folder", "", item.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture) }
            });
        }
        foreach (var item in directory.EnumerateFiles().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            result.Rows.Add(new ManagementDetailRow
            {
                Key = Path.GetRelativePath(rootPath, item.FullName).Replace(Path.DirectorySeparatorChar, '/'),
                Values = { item.Name, "file", item.Length.ToString(CultureInfo.InvariantCulture), item.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture) }
            });
        }
    }
    /// <summary>
    /// A new middleware starts with a 30-second timeout. The type is parsed ignoring case, and
    /// validation compares the merged object against all stored middleware.
    /// </summary>
    async Task<PowerShellMiddleware> SaveMiddlewareAsync(ManagementItem input, PowerShellMiddleware existing, Func<string, bool> changes)
    {
        var value = input.Middleware ?? throw AdminGrpc.Invalid("RequiredFields");
        var middleware = existing?.Clone() ?? new PowerShellMiddleware { Timeout = 30 };
        if (changes("name")) middleware.Name = input.Resource.Name;
        if (changes("type"))
        {
            if (!Enum.TryParse(value.Type, true, out MiddlewareType type) || !Enum.IsDefined(type)) throw AdminGrpc.Invalid("RequiredFields");
            middleware.Type = type;
        }
        if (changes("order")) middleware.Order = value.Order;
        if (changes("timeout")) middleware.Timeout = value.Timeout;
        if (changes("script_block")) middleware.ScriptBlock = value.ScriptBlock;
        var error = MiddlewareValidation.GetError(middleware, database.Get<PowerShellMiddleware>());
        if (error != null) throw AdminGrpc.Invalid(error);
        ConfigurationResult result;
        try
        {
            // The change is written to configuration and synced as the current identity. An
            // ArgumentException message becomes the invalid-argument detail.
            result = await universalConfiguration.WriteAndSyncAsync(middleware, await identities.GetIdentityAsync());
        }
        catch (ArgumentException exception)
        {
            throw AdminGrpc.Invalid(exception.Message);
        }
        if (!result.Success) throw AdminGrpc.Invalid(string.IsNullOrWhiteSpace(result.Error) ? "RequiredFields" : result.Error);
        // The saved middleware is read back by name, ignoring case, so the caller gets the stored
        // record after the sync; NotFound when it is absent.
        return database.Get<PowerShellMiddleware>().FirstOrDefault(item => string.Equals(item.Name, middleware.Name, StringComparison.OrdinalIgnoreCase)) ?? throw AdminGrpc.NotFound("Resource");
    }

    async Task DeleteMiddlewareAsync(PowerShellMiddleware item)
    {
        // Deletion goes through configuration and sync as the current identity, like saving.
        await universalConfiguration.RemoveAndSyncAsync(item, await identities.GetIdentityAsync());
    }

    /// <summary>
    /// Any kind other than Database or BuiltIn is labelled "roles.ps1".
    /// </summary>
    static string PermissionSourceLabel(PermissionSourceKind kind) => kind switch
    {
        PermissionSourceKind.Database => "Database",
        PermissionSourceKind.BuiltIn => "Built-in",
        _ => "roles.ps1"
    };

    /// <summary>
    /// Uses the culture's resource string when there is one and falls back to the English label;
    /// "roles.ps1" is never translated.
    /// </summary>
    static string PermissionSourceLabel(PermissionSourceKind kind, CultureInfo culture) => kind switch
    {
        PermissionSourceKind.Database => Universal.Server.Translations.Resources.ResourceManager.GetString("Database", culture) ?? PermissionSourceLabel(kind),
        PermissionSourceKind.BuiltIn => Universal.Server.Translations.Resources.ResourceManager.GetString("BuiltIn", culture) ?? PermissionSourceLabel(kind),
        _ => "roles.ps1"
    };

    /// <summary>
    /// Single throws unless Build yields exactly one row for the one permission.
    /// </summary>
    static PermissionRow PermissionDatabaseRow(Permission value) => PermissionRows.Build([value], [], false, PermissionSourceLabel).Single();

    /// <summary>
    /// Loads each permission's Identity with it and leaves out built-in permissions.
    /// </summary>
    IEnumerable<Permission> PermissionModels() => database.GetTable<Permission>()
        .Include(item => item.Identity)
        .Where(item => !item.BuiltIn)
        .ToList();

    /// <summary>
    /// A null resource gives false instead of throwing.
    /// </summary>
    static bool IsScriptPermissionResource(string resource) => resource?.StartsWith(PermissionRolePrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Matching is exact and case-sensitive, so "Read" is not a folder-scope access.
    /// </summary>
    static bool IsFolderScopeAccess(string access) => access is "*" or "read" or "create" or "update" or "delete" or "execute";
}
