/*
 * Maps a PowerShell-serialized server settings file onto configuration keys for data storage and
 * Kestrel endpoints. The provider is added through AddPowerShellConfiguration with a file path,
 * but holds no data until Reload is called with a service provider that supplies the settings
 * serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public class PowerShellConfigurationProvider : ConfigurationProvider
    {
        private readonly string _filePath;
        public PowerShellConfigurationProvider(string filePath)
        {
            _filePath = filePath;
        }

        public void Reload(IServiceProvider serviceProvider)
        {
            // When the file is absent, the previous Data is kept and no reload is signalled.
            if (!File.Exists(_filePath))
                return;

            var serializer = serviceProvider.GetRequiredService<IPowerShellSerializer<ServerSettings>>();
            // Only the first deserialized item is used.
            var settings = serializer.Deserialize(_filePath, Path.GetDirectoryName(_filePath)).Items.FirstOrDefault();

            // Data is replaced rather than updated, so keys whose setting is now null disappear
            // instead of keeping old values.
            Data = new Dictionary<string, string>();

            if (settings.RepositoryPath != null)
            {
                Data.Add("Data:RepositoryPath", settings.RepositoryPath);
            }

            if (settings.ConnectionString != null)
            {
                Data.Add("Data:ConnectionString", settings.ConnectionString);
            }

            if (settings.Certificate != null)
            {
                // The first three characters of the subject are dropped, so "CN=server" becomes
                // "server".
                Data.Add("Kestrel:Endpoints:HTTPS:Certificate:Subject", settings.Certificate.Subject.Substring(3));
            }

            if (settings.HttpPort != null)
            {
                Data.Add("Kestrel:Endpoints:HTTP:Url", $"http://*:{settings.HttpPort.Value}");
            }

            if (settings.HttpsPort != null)
            {
                Data.Add("Kestrel:Endpoints:HTTPS:Url", $"https://*:{settings.HttpsPort.Value}");
            }
            
            OnReload();
        }
    }

    public static class PowerShellExtensions
    {
        public static IConfigurationBuilder AddPowerShellConfiguration(this IConfigurationBuilder builder, string filePath)
        {
            return builder.Add(new PowerShellConfigurationSource(filePath: filePath));
        }
    }
}
