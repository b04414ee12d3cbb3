using Microsoft.AspNetCore.Builder;

namespace Universal.Tests.Configuration;

/// <summary>
/// The server started on a repository of the test's own in a temporary folder (the database
/// beside it).
/// </summary>
public sealed class ConfigurationServer : IAsyncDisposable
{
    private readonly bool _ownsFolder;

    private ConfigurationServer(string folder, WebApplication app, bool ownsFolder)
    {
        Folder = folder;
        App = app;
        _ownsFolder = ownsFolder;
    }

    public string Folder { get; }
    public string Repository => Path.Combine(Folder, "Repository");
    public WebApplication App { get; }

    /// <summary>
    /// A temporary folder with the repository files (paths relative to the repository).
    /// </summary>
    public static string CreateFolder(IDictionary<string, string> files)
    {
        var folder = Directory.CreateTempSubdirectory("psu-config-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Repository"));
        foreach (var file in files)
        {
            var path = Path.Combine(folder, "Repository", file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file.Value);
        }

        return folder;
    }

    /// <summary>
    /// The server's arguments for the folder: its database and repository, then the settings.
    /// </summary>
    public static string[] Arguments(string folder, params string[] settings) => new[]
    {
        "--urls", "http://127.0.0.1:0",
        $"--Data:ConnectionString=Data Source={Path.Combine(folder, "psu.db")}",
        $"--Data:RepositoryPath={Path.Combine(folder, "Repository")}"
    }.Concat(settings).ToArray();

    public static Task<ConfigurationServer> StartAsync(IDictionary<string, string> files, params string[] settings)
        => StartAsync(CreateFolder(files), true, settings);

    /// <summary>
    /// Starts the server on a folder the test keeps (and deletes).
    /// </summary>
    public static Task<ConfigurationServer> StartAsync(string folder, params string[] settings) => StartAsync(folder, false, settings);

    private static async Task<ConfigurationServer> StartAsync(string folder, bool ownsFolder, string[] settings)
    {
        var app = Universal.Server.Program.CreateApplication(Arguments(folder, settings));
        await app.StartAsync();
        return new ConfigurationServer(folder, app, ownsFolder);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        if (_ownsFolder)
        {
            Directory.Delete(Folder, true);
        }
    }
}
