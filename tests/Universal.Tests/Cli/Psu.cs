using System.Diagnostics;
using System.Text.Json;
using PowerShellUniversal;
using PowerShellUniversal.Secrets;
using SQLiteContext = PowerShellUniversal.SQLite.PsuDbContext;

namespace Universal.Tests.Cli;

/// <summary>
/// Runs the built psu tool (copied beside the tests) and sets up the server files it reads: a
/// SQLite database made by the SQLite plugin's context and an appsettings.json.
/// </summary>
internal sealed class Psu : IDisposable
{
    public Psu()
    {
        Folder = Directory.CreateTempSubdirectory("psu-cli-").FullName;
        Database = Path.Combine(Folder, "psu.db");
        CreateDatabase(Database);
    }

    public string Folder { get; }
    public string Database { get; }
    public string ConnectionString => $"Data Source={Database}";

    /// <summary>
    /// A new database as the server makes one: a copy of the SQLite plugin's seed (the schema, with
    /// every migration recorded as applied).
    /// </summary>
    public static void CreateDatabase(string path) => PowerShellUniversal.SQLite.SeedDatabase.CopyTo(path);

    /// <summary>
    /// Writes appsettings.json into the folder (or the given path) with the SQLite plugin, and
    /// the connection string and key file when given.
    /// </summary>
    public string WriteAppSettings(string connectionString, string keyFile = null, string path = null)
    {
        path ??= Path.Combine(Folder, "appsettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var settings = new Dictionary<string, object> { ["Plugins"] = new[] { "SQLite" } };
        if (connectionString != null) settings["Data"] = new { ConnectionString = connectionString };
        if (keyFile != null) settings["Secrets"] = new { Database = new { EncryptionKey_File = keyFile } };
        File.WriteAllText(path, JsonSerializer.Serialize(settings));
        return path;
    }

    public string WriteKeyFile(out byte[] key)
    {
        key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var path = Path.Combine(Folder, "db.key");
        File.WriteAllText(path, Convert.ToBase64String(key));
        return path;
    }

    public (int ExitCode, string Output, string Error) Run(params string[] args) => Run(null, args);

    public (int ExitCode, string Output, string Error) Run(IDictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "psu.exe" : "psu"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            WorkingDirectory = Folder
        };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;

        using var process = Process.Start(start);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException("psu " + string.Join(' ', args));
        }
        return (process.ExitCode, output.Result, error.Result);
    }

    public SQLiteContext Open() => new(ConnectionString);

    /// <summary>
    /// The clear text of a Database vault secret.
    /// </summary>
    public string ReadSecret(string name, byte[] key)
    {
        using var context = Open();
        return DatabaseEncryption.Decrypt(context.SecretVariables.Single(m => m.Name == name).Value, key);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
