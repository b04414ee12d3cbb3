using System.ComponentModel;
using System.Management.Automation;
using ModelContextProtocol.Server;
using PowerShellUniversal.Interfaces;
using UniversalAutomation;
using PS = System.Management.Automation.PowerShell;

namespace PowerShellUniversal.Intelligence.Mcp;

/// <summary>
/// The server's own tools an assistant gets in the admin console's chat (AgentEditBuiltInToolBuilder
/// turns each public method into a tool): the repository's resources and files, the notifications,
/// command help, and for apps and portal widgets their endpoints, app commands and controls. Paths
/// are repository-relative; the tool builder has already confined them to the edit's scope.
/// </summary>
public sealed class BuiltInTools(
    IUniversalConfigurationService configuration,
    IDatabase database,
    IScriptBlockHelpReader helpReader,
    IApiService apiService)
{
    private const string Editor = "Agent";

    [McpServerTool(Name = "list_resource_types"), Description("Lists the resource types of the repository's configuration: type, configuration file, command and description.")]
    public IEnumerable<ConfigurationResource> ListResourceTypes() => configuration.GetResourceTypes();

    [McpServerTool(Name = "list_resources"), Description("Lists the resources of a type (a type from list_resource_types, or a console resource such as automation.scripts), optionally filtered by name.")]
    public async Task<IEnumerable<object>> ListResourcesAsync(string type, string filter)
    {
        var resource = FindResourceType(type) ?? throw new InvalidOperationException($"There is no resource type '{type}'.");
        return (await configuration.GetResourceAsync(resource.Type, string.IsNullOrWhiteSpace(filter) ? null : filter)).Cast<object>().ToList();
    }

    [McpServerTool(Name = "get_notifications"), Description("Lists the newest notifications of the server (level, title, description, time).")]
    public IEnumerable<object> GetNotifications() => database.GetTable<Notification>().ToList()
        .OrderByDescending(m => m.CreatedTime).Take(50)
        .Select(m => new { m.Level, m.Title, m.Description, m.CreatedTime, m.Viewed, m.TargetUrl }).ToList();

    [McpServerTool(Name = "list_files"), Description("Lists the files and folders of a repository folder.")]
    public IEnumerable<FileSystemItem> ListFiles(string path) => configuration.ListItems(path);

    [McpServerTool(Name = "search_files"), Description("Finds files and folders whose name contains the search term, in a folder and its subfolders.")]
    public IEnumerable<FileSystemItem> SearchFiles(string path, string searchTerm) => configuration.SearchFileSystemItems(searchTerm, path);

    [McpServerTool(Name = "search_file_content"), Description("Finds the lines of files, in a folder and its subfolders, that contain the search term.")]
    public IEnumerable<FileContentSearchResult> SearchFileContent(string path, string searchTerm) => configuration.SearchFileContents(searchTerm, path);

    [McpServerTool(Name = "get_file_content"), Description("Reads a file of the repository.")]
    public Task<FileSystemItem> GetFileContentAsync(string path) => configuration.GetFileContentAsync(path);

    [McpServerTool(Name = "command_help"), Description("Help of a command of the module: its syntax and parameters, or one parameter or example of it.")]
    public string GetCommandHelp(string module, string command, string parameter, string example = null, bool full = false)
    {
        if (string.IsNullOrWhiteSpace(command))
            return CommandHelpFormatter.FormatMissingCommand();

        // The server's bundled modules (Universal) are found by name, as the API runspaces find them.
        var modules = Path.Combine(AppContext.BaseDirectory, "Modules");
        var modulePath = Environment.GetEnvironmentVariable("PSModulePath") ?? string.Empty;
        if (!modulePath.Split(Path.PathSeparator).Contains(modules))
            Environment.SetEnvironmentVariable("PSModulePath", modules + Path.PathSeparator + modulePath);

        var help = helpReader.GetCommandHelp(module, command.Trim());
        return help.Status switch
        {
            CommandHelpStatus.ModuleNotFound => CommandHelpFormatter.FormatModuleNotFound(module),
            CommandHelpStatus.CommandNotFound => CommandHelpFormatter.FormatCommandNotFound(command, module, CommandNameFilter.Apply(GetCommands(module), CommandNameFilter.GetNoun(command.Trim())).Take(5).ToList()),
            _ => CommandHelpFormatter.Format(help, command, new CommandHelpOptions(parameter, example, full))
        };
    }

    [McpServerTool(Name = "reload_resource"), Description("Reads the configuration of a resource type again after its files were changed.")]
    public async Task<string> ReloadResourceAsync(string resourceType)
    {
        var resource = FindResourceType(resourceType);
        if (resource == null)
            return $"'{resourceType}' has no configuration to reload.";

        await configuration.SyncAsync(resource.Type);
        return $"Reloaded {resource.FileName}.";
    }

    [McpServerTool(Name = "set_file_content"), Description("Writes the whole content of a file of the repository, creating it if needed.")]
    public async Task<string> SetFileContentAsync(string path, string content)
    {
        await configuration.SetFileContentAsync(path, Editor, new FileSystemItem { FullName = path, IsLeaf = true, Content = content ?? string.Empty });
        return $"Saved {path}.";
    }

    [McpServerTool(Name = "new_file_system_item"), Description("Creates a new file (with its content) or, with directory=true, a folder.")]
    public string NewFileSystemItem(string path, string content, bool directory = false)
    {
        configuration.NewFileSystemItem(new FileSystemItem { FullName = path, Name = Path.GetFileName(path), IsLeaf = !directory, Content = content ?? string.Empty }, Editor);
        return $"Created {path}.";
    }

    [McpServerTool(Name = "move_file_system_item"), Description("Moves or renames a file or folder.")]
    public async Task<string> MoveFileSystemItemAsync(string sourcePath, string destinationPath)
    {
        await configuration.MoveFileSystemItemAsync(new ConfigurationMoveRequest { SourcePath = sourcePath, DestinationPath = destinationPath }, Editor);
        return $"Moved {sourcePath} to {destinationPath}.";
    }

    [McpServerTool(Name = "delete_file_system_item"), Description("Deletes a file or folder of the repository.")]
    public string DeleteFileSystemItem(string path)
    {
        configuration.DeleteFileSystemItem(path, Editor);
        return $"Deleted {path}.";
    }

    /// <summary>
    /// Runs a GET endpoint of the REST APIs as the chat's user: an endpoint that needs
    /// authentication or roles the user lacks is refused, as an HTTP call of theirs would be.
    /// </summary>
    [McpServerTool(Name = "invoke_get_endpoint"), Description("Calls a GET endpoint of the server's REST APIs (e.g. /api/users) and returns its status and body.")]
    public async Task<string> InvokeGetEndpointAsync(string userIdentityName, IReadOnlyList<string> userRoles, bool isAuthenticated, string url)
    {
        var path = "/" + (url ?? string.Empty).Split('?')[0].TrimStart('/');
        var variables = new Dictionary<string, string>();
        var endpoint = apiService.GetRegisteredEndpoints().FirstOrDefault(m => !m.UsesRegexPattern && !m.Disabled && string.Equals(m.Url, path, StringComparison.OrdinalIgnoreCase)
                && (m.Method is not { Count: > 0 } || m.Method.Contains("GET", StringComparer.OrdinalIgnoreCase)))
            ?? apiService.GetRegexEndpointByUrl(path, "GET", variables);
        if (endpoint == null)
            return $"404: no GET endpoint answers {path}.";

        var roles = endpoint.Role?.Where(m => !string.IsNullOrEmpty(m)).ToList() ?? new List<string>();
        if ((endpoint.Authentication || roles.Count > 0) && !isAuthenticated)
            return "401: the endpoint needs an authenticated user.";
        if (roles.Count > 0 && !roles.Intersect(userRoles ?? [], StringComparer.OrdinalIgnoreCase).Any())
            return "403: the user has none of the endpoint's roles.";

        var response = await apiService.ExecuteInternalAsync(new ApiRequest
        {
            Id = endpoint.Id,
            Url = path,
            Method = "GET",
            Variables = variables.Select(m => new KeyValue { Key = m.Key, Value = m.Value }).ToList()
        });
        return $"{response.StatusCode}: {response.Body}";
    }

    [McpServerTool(Name = "list_app_commands"), Description("Lists the commands apps are built with (New-UDApp, New-UDPage, ...), optionally filtered by a name or wildcard.")]
    public IEnumerable<string> ListAppCommands(string filter = null)
    {
        var module = Path.Combine(AppContext.BaseDirectory, "Hosts", "7.5", "UniversalDashboard.dll");
        return CommandNameFilter.Apply(File.Exists(module) ? GetCommands(module) : [], filter);
    }

    /// <summary>The AntDesign components a portal widget's Razor can use, with their parameters.</summary>
    [McpServerTool(Name = "search_ant_design_controls"), Description("Finds the AntDesign Blazor components a portal widget can use, by name, with their parameters.")]
    public IEnumerable<string> SearchAntDesignControls(string query) =>
        typeof(AntDesign.Button).Assembly.GetExportedTypes()
            .Where(m => !m.IsAbstract && typeof(Microsoft.AspNetCore.Components.ComponentBase).IsAssignableFrom(m))
            .Select(m => (Name: m.Name.Split('`')[0], Type: m))
            .Where(m => string.IsNullOrWhiteSpace(query) || m.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(m => m.Name.Length).ThenBy(m => m.Name).Take(20)
            .Select(m => $"{m.Name}: " + string.Join(", ", m.Type.GetProperties()
                .Where(p => p.IsDefined(typeof(Microsoft.AspNetCore.Components.ParameterAttribute), true))
                .Select(p => $"{p.Name} ({p.PropertyType.Name})")))
            .ToList();

    /// <summary>
    /// A configuration resource type by its type name or file, or by a console resource name
    /// (its last part names the type in plural: "portal.components" is PortalComponent).
    /// </summary>
    private ConfigurationResource FindResourceType(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        var name = type.Trim();
        var plural = name.Split('.').Last();
        var types = configuration.GetResourceTypes().ToList();
        return types.FirstOrDefault(m => m.Type.Equals(name, StringComparison.OrdinalIgnoreCase) || m.Type.Split('.').Last().Equals(name, StringComparison.OrdinalIgnoreCase) || string.Equals(m.FileName, name, StringComparison.OrdinalIgnoreCase))
            ?? types.FirstOrDefault(m => (m.Type.Split('.').Last() + "s").EndsWith(plural, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The names of a module's commands (a module name or the path of its file).</summary>
    private static IEnumerable<string> GetCommands(string module)
    {
        using var shell = PS.Create(System.Management.Automation.Runspaces.InitialSessionState.CreateDefault2());
        var imported = shell.AddCommand("Import-Module").AddParameter("Name", module).AddParameter("PassThru").AddParameter("ErrorAction", "SilentlyContinue").Invoke<PSModuleInfo>().FirstOrDefault();
        return imported?.ExportedCommands.Keys.ToList() ?? [];
    }
}
