using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Config;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// The server's settings (appsettings.json, environment, command line) by ConfigurationSetting.
/// The repository folder is Data:RepositoryPath, by default "Repository" under the data folder
/// (AppData, default "data" beside the working directory).
/// </summary>
[Service(typeof(IConfigurationService), ServiceLifetime.Singleton)]
public class ConfigurationService : IConfigurationService
{
    /// <summary>
    /// Settings kept under another key than Data:&lt;name&gt; or &lt;name&gt;.
    /// </summary>
    private static readonly Dictionary<ConfigurationSetting, string> Keys = new()
    {
        [ConfigurationSetting.ApiUrl] = "Api:Url",
        [ConfigurationSetting.BasePath] = "Kestrel:BasePath",
        [ConfigurationSetting.JwtAudience] = "Jwt:Audience",
        [ConfigurationSetting.JwtIssuer] = "Jwt:Issuer",
        [ConfigurationSetting.JwtSigningKey] = "Jwt:SigningKey",
        // The Database vault's key, under the names the CLI (psu admin, psu db) reads too.
        [ConfigurationSetting.DatabaseEncryptionKeyFile] = "Secrets:Database:EncryptionKey_File",
        [ConfigurationSetting.DatabaseEncryptionKeyB64] = "Secrets:Database:EncryptionKey_B64",
        [ConfigurationSetting.DatabaseEncryptionKeyAkv] = "Secrets:Database:EncryptionKey_AKV",
        [ConfigurationSetting.DatabaseEncryptionKey] = "Secrets:Database:EncryptionKey",
        [ConfigurationSetting.DatabaseEncryptionPassword] = "Secrets:Database:Password",
    };

    private readonly IConfiguration _configuration;

    public ConfigurationService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string RepositoryDirectory => Path.GetFullPath(GetSetting(ConfigurationSetting.RepositoryPath));

    public AppSettings GetSettings()
    {
        var settings = new AppSettings();
        _configuration.Bind(settings);
        settings.Data.RepositoryPath = RepositoryDirectory;
        return settings;
    }

    public string GetSetting(ConfigurationSetting setting)
    {
        var value = Keys.TryGetValue(setting, out var key)
            ? _configuration[key]
            : _configuration[$"Data:{setting}"] ?? _configuration[setting.ToString()];

        value ??= setting switch
        {
            ConfigurationSetting.AppData => "data",
            ConfigurationSetting.RepositoryPath => Path.Combine(GetSetting(ConfigurationSetting.AppData), "Repository"),
            _ => string.Empty
        };

        return Environment.ExpandEnvironmentVariables(value);
    }

    public T GetSetting<T>(ConfigurationSetting setting)
    {
        var value = GetSetting(setting);
        if (string.IsNullOrEmpty(value))
        {
            return default;
        }

        var converter = TypeDescriptor.GetConverter(typeof(T));
        return converter.CanConvertFrom(typeof(string)) ? (T)converter.ConvertFromInvariantString(value) : default;
    }
}
