using System;
using System.Management.Automation;
using System.Reflection;

namespace PowerShellUniversal;

/// <summary>
/// What a model type says about itself as a configuration resource: the cmdlet its class-level
/// [SerializerHint] names and the text of its [ModelDescription].
/// </summary>
public static class ModelResourceExtensions
{
    public static string GetResourceCommandName(this Type type) => type.GetCustomAttribute<SerializerHintAttribute>()?.Name;

    public static string GetResourceDescription(this Type type) => type.GetCustomAttribute<ModelDescriptionAttribute>()?.Description;
}

/// <summary>
/// The filter the configuration resource lists take: a PowerShell wildcard (or, without wildcard
/// characters, a part of the text) matched against the model's name, case-insensitively.
/// </summary>
public static class ModelFilter
{
    public static bool MatchesFilter(object model, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        var text = model is INameModel named ? named.Name : model?.ToString();
        if (text == null)
        {
            return false;
        }

        return WildcardPattern.ContainsWildcardCharacters(filter)
            ? new WildcardPattern(filter, WildcardOptions.IgnoreCase).IsMatch(text)
            : text.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }
}

public static class ConfigurationFileExtensions
{
    /// <summary>
    /// Writes the text as UTF-8 with a byte order mark, as the configuration files are kept,
    /// creating the folder when needed.
    /// </summary>
    public static async System.Threading.Tasks.Task WriteToFileAsync(this string contents, string filePath)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath)));
        await System.IO.File.WriteAllTextAsync(filePath, contents, new System.Text.UTF8Encoding(true));
    }
}
