using System.Management.Automation;
using System.Management.Automation.Language;
using Daldevel.PowerShellUniversal.Admin;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Where portal page and widget definitions live on disk: under the repository (or the module
/// that delivers them) as .universal/portal/&lt;category&gt;/&lt;name&gt;.axaml plus a .ps1 beside it,
/// category being "pages" or "widgets".
/// </summary>
internal static class PortalContentFiles
{
    internal static string ResolveRoot(string repositoryDirectory, string sourceModuleBase) =>
        string.IsNullOrWhiteSpace(sourceModuleBase) ? repositoryDirectory : sourceModuleBase;

    internal static (string XamlPath, string ScriptPath) Paths(string root, string category, string name)
    {
        var folder = Path.Combine(root, ".universal", "portal", category);
        return (Path.Combine(folder, name + ".axaml"), Path.Combine(folder, name + ".ps1"));
    }

    /// <summary>
    /// Throws FormatException (or XmlException) when the XAML breaks the portal contract or the
    /// script does not parse.
    /// </summary>
    internal static void Validate(string xaml, string script, bool isWidget)
    {
        PortalXamlValidator.Validate(xaml, isWidget);
        if (!string.IsNullOrWhiteSpace(script))
        {
            Parser.ParseInput(script, out _, out var errors);
            if (errors.Length > 0)
            {
                throw new FormatException($"The script does not parse: {errors[0].Message} (line {errors[0].Extent.StartLineNumber}).");
            }
        }
    }
}

/// <summary>An icon cell of a portal table: an object typed "PSUIcon" whose Type names the icon.</summary>
internal sealed class PSUIcon(PSObject value)
{
    internal static bool IsValid(PSObject value) => value.TypeNames.Any(name => name is "PSUIcon" or "PowerShellUniversal.PSUIcon");

    internal string Type => value.Properties["Type"]?.Value?.ToString() ?? "";
}

/// <summary>An alert cell of a portal table: an object typed "PSUAlert" with Type and Message.</summary>
internal static class PSUAlert
{
    internal static bool IsValid(PSObject value) => value.TypeNames.Any(name => name is "PSUAlert" or "PowerShellUniversal.PSUAlert");
}

/// <summary>Value edits of variables, which may come from modules or hold secrets.</summary>
internal static class ModuleVariableValueEditor
{
    /// <summary>A copy of the variable's stored fields, so edits leave the cached instance alone.</summary>
    internal static Variable CreateEditableCopy(Variable existing)
    {
        var copy = new Variable();
        foreach (var property in typeof(Variable).GetProperties().Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0))
        {
            property.SetValue(copy, property.GetValue(existing));
        }

        return copy;
    }

    /// <summary>An update that changes only the value.</summary>
    internal static ModelOperationContext<Variable> CreateValueUpdateContext(Variable item, string value)
    {
        item.Value = value;
        return new ModelOperationContext<Variable>(item) { ModifiedProperties = [nameof(Variable.Value)] };
    }
}

/// <summary>The environment variables the support page shows.</summary>
internal static class SupportEnvironmentVariables
{
    internal sealed record Entry(string Name, string Value, bool Set, string Description, string PossibleValues);

    private static readonly string[] Known = ["PSModulePath", "ASPNETCORE_ENVIRONMENT", "ASPNETCORE_URLS", "DOTNET_ROOT"];
    private static readonly string[] Sections = ["Data__", "Kestrel__", "Logging__", "Authentication__", "Jwt__", "Plugins", "NodeName", "AdminConsole__"];
    private static readonly string[] Secrets = ["PASSWORD", "SECRET", "KEY", "TOKEN", "CONNECTIONSTRING"];

    /// <summary>
    /// The well-known variables (set or not) and every variable that configures the server (PSU*
    /// and the configuration sections), by name. Values of names that look secret are masked.
    /// </summary>
    internal static IEnumerable<Entry> Get()
    {
        var set = Environment.GetEnvironmentVariables().Keys.OfType<string>()
            .Where(name => name.StartsWith("PSU", StringComparison.OrdinalIgnoreCase) || Sections.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
        return Known.Concat(set).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).Select(name =>
        {
            var value = Environment.GetEnvironmentVariable(name);
            var secret = Secrets.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase));
            return new Entry(name, value is null ? null : secret ? "********" : value, value is not null, "", "");
        });
    }
}
