/*
 * Loads an optional, reloadable JSON configuration file and, on Windows, checks that the file and
 * its directories are trusted before the provider is built and around each load. The provider
 * opens the file itself by full path, so what is parsed is the file that was validated.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

namespace EventHubClient;

public sealed class AgentJsonConfigurationSource : JsonConfigurationSource
{
    private readonly string _fullPath;

    public AgentJsonConfigurationSource(string path)
    {
        // Kept separately because ResolveFileProvider may reduce Path to a name relative to its
        // file provider.
        _fullPath = System.IO.Path.GetFullPath(path);
        Path = _fullPath;
        Optional = true;
        ReloadOnChange = true;
        ResolveFileProvider();
    }

    public override IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            // Optional, so a configuration file that does not exist yet still builds.
            AgentFileSecurity.ValidatePath(_fullPath, optional: true);
        }

        EnsureDefaults(builder);
        return new AgentJsonConfigurationProvider(this, _fullPath);
    }

    private sealed class AgentJsonConfigurationProvider : JsonConfigurationProvider
    {
        private readonly string _path;

        public AgentJsonConfigurationProvider(AgentJsonConfigurationSource source, string fullPath) : base(source)
        {
            _path = fullPath;
        }

        public override void Load(Stream stream)
        {
            if (OperatingSystem.IsWindows())
            {
                // The supplied stream is ignored; the path is validated before and after opening,
                // and FileShare.Read keeps writers out while the stream is held.
                AgentFileSecurity.ValidatePath(_path);
                using var configurationStream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
                AgentFileSecurity.ValidatePath(_path);
                base.Load(configurationStream);
            }
            else
            {
                base.Load(stream);
            }
        }
    }
}
