using System;
using System.Collections;
using System.Globalization;
using System.Linq;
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

/// <summary>
/// Values as a configuration file sees them: what a cmdlet parameter left out stands for, and
/// equality across the declared types a file and the database give a value.
/// </summary>
public static class ConfigurationValues
{
    public static bool IsEmpty(object value)
    {
        return value switch
        {
            null => true,
            string s => s.Length == 0,
            bool b => !b,
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture) == 0,
            IConvertible c when value.GetType().IsPrimitive || value is decimal => Convert.ToDouble(c, CultureInfo.InvariantCulture) == 0,
            IEnumerable e => !e.Cast<object>().Any(),
            _ => false
        };
    }

    /// <summary>
    /// Equality as the configuration file sees it: collections by their items, enums and
    /// numbers by value, whatever their declared types.
    /// </summary>
    public static bool ValueEquals(object left, object right)
    {
        if (IsEmpty(left) && IsEmpty(right))
        {
            return true;
        }

        if (left == null || right == null)
        {
            return false;
        }

        if (left is string || right is string || left is Enum || right is Enum)
        {
            return left.ToString() == right.ToString();
        }

        if (left is IEnumerable l && right is IEnumerable r)
        {
            return l.Cast<object>().SequenceEqual(r.Cast<object>());
        }

        if (left.GetType().IsPrimitive && right.GetType().IsPrimitive)
        {
            return Convert.ToDouble(left, CultureInfo.InvariantCulture) == Convert.ToDouble(right, CultureInfo.InvariantCulture);
        }

        return Equals(left, right);
    }
}
