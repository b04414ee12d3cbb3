using Microsoft.AspNetCore.Builder;

namespace Universal.Tests.Configuration;

/// <summary>
/// The server started on a repository of the test's own in a temporary folder.
/// </summary>
public sealed class ConfigurationServer : IAsyncDisposable
{
    private ConfigurationServer(string folder, WebApplication app)
    {
        Folder = folder;
        App = app;
    }

    public string Folder { get; }
    public string Repository => Path.Combine(Folder, "Repository");
    public WebApplication App { get; }

    /// <summary>
    /// Writes the files (paths relative to the repository) and starts the server on them.
    /// </summary>
    public static async Task<ConfigurationServer> StartAsync(IDictionary<string, string> files, params string[] settings)
    {
        var folder = Directory.CreateTempSubdirectory("psu-config-").FullName;
        foreach (var file in files)
        {
            var path = Path.Combine(folder, "Repository", file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, file.Value);
        }

        var app = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(folder, "psu.db")}",
            $"--Data:RepositoryPath={Path.Combine(folder, "Repository")}"
        }.Concat(settings).ToArray());
        await app.StartAsync();
        return new ConfigurationServer(folder, app);
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
