using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using UniversalAutomation;

namespace PowerShellUniversal;

/// <summary>
/// Template packages: a zip of repository files with the template's metadata in template.json.
/// The package last read is the one imported (Import-PSUTemplate posts the file to read, then
/// calls import), so the service is a singleton.
/// </summary>
[Service(typeof(ITemplateService), ServiceLifetime.Singleton)]
public class TemplatePackageService : ITemplateService
{
    private const string MetadataFile = "template.json";
    private readonly IUniversalConfigurationService _configuration;
    private byte[] _package;

    public TemplatePackageService(IUniversalConfigurationService configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Packs the template's files (every file of the folder but .git when it names none) and
    /// returns the package's path.
    /// </summary>
    public string Export(Template template, string configurationFolder, string exportDirectory)
    {
        var files = template.Files ?? Directory.GetFiles(configurationFolder, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(configurationFolder, file))
            .Where(file => !file.Split(Path.DirectorySeparatorChar).Contains(".git"))
            .ToArray();

        var path = Path.Combine(exportDirectory, $"{template.Name}.{template.Version}.zip");
        using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                archive.CreateEntryFromFile(Path.Combine(configurationFolder, file), file.Replace(Path.DirectorySeparatorChar, '/'));
            }

            using var writer = new StreamWriter(archive.CreateEntry(MetadataFile).Open());
            writer.Write(JsonConvert.SerializeObject(template));
        }

        return path;
    }

    public Template Read(byte[] package)
    {
        using var archive = new ZipArchive(new MemoryStream(package));
        var metadata = archive.GetEntry(MetadataFile) ?? throw new InvalidDataException($"The package has no {MetadataFile}.");
        using var reader = new StreamReader(metadata.Open());
        var template = JsonConvert.DeserializeObject<Template>(reader.ReadToEnd());
        template.Files = archive.Entries.Where(entry => entry.Name != string.Empty && entry != metadata).Select(entry => entry.FullName).ToArray();
        _package = package;
        return template;
    }

    /// <summary>
    /// Writes the files of the package last read into the folder, reads the configuration again
    /// and stores the given variables.
    /// </summary>
    public async Task Import(string configurationFolder, IEnumerable<Variable> variables, Identity identity)
    {
        var package = _package ?? throw new InvalidOperationException("No template package has been read.");
        var folder = Path.GetFullPath(configurationFolder) + Path.DirectorySeparatorChar;
        using (var archive = new ZipArchive(new MemoryStream(package)))
        {
            foreach (var entry in archive.Entries.Where(entry => entry.Name != string.Empty && entry.FullName != MetadataFile))
            {
                var path = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                if (!path.StartsWith(folder, StringComparison.Ordinal)) throw new InvalidDataException($"{entry.FullName} lies outside the repository.");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                entry.ExtractToFile(path, true);
            }
        }

        await _configuration.SyncAsync();
        foreach (var variable in variables ?? Enumerable.Empty<Variable>())
        {
            await _configuration.WriteAndSyncAsync(variable, identity);
        }
    }
}
