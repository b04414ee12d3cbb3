using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Daldevel.PowerShellUniversal.Admin;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using Universal.Server.Services.Admin;

namespace Universal.Server.Pages;

/// <summary>
/// The portal pages the browser console does not take (AdminConsoleSelectionMiddleware serves it
/// for Avalonia pages): opens a session of the page (its script runs in a portal worker, the host in
/// --portalWorker mode), reads the values the script set and closes the session again. The page
/// shows the text blocks of its XAML with their bound values: a plain stand-in for the browser
/// console's XAML renderer, which is not in the tree. A Blazor page of widgets shows the
/// built-in widgets it places, each as its Blazor component rendered on the server.
/// </summary>
public class PortalHostModel : PageModel
{
    public string Title { get; private set; }

    public List<string> Texts { get; } = new();

    /// <summary>
    /// The built-in widgets of a Blazor page, in the page's order.
    /// </summary>
    public List<PortalComponentInstance> Widgets { get; } = new();

    /// <summary>
    /// The Blazor component of a built-in widget and its parameters from the widget's properties;
    /// null for a built-in widget this server has no component for.
    /// </summary>
    public static (System.Type Type, object Parameters)? Component(PortalComponentInstance widget)
    {
        string Property(string name) => widget.Properties?.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        return widget.Name switch
        {
            "Script Table" => (typeof(Universal.Server.Portal.ScriptTable), new { Script = Property("Script") }),
            "Script Line Chart" => (typeof(Universal.Server.Portal.ScriptLineChart), new { Script = Property("Script"), XProperty = Property("XProperty"), YProperty = Property("YProperty"), Series = Property("Series"), Title = Property("Title") }),
            "Script Pie Chart" => (typeof(Universal.Server.Portal.ScriptPieChart), new { Script = Property("Script"), CategoryProperty = Property("Category Property"), ValueProperty = Property("Value Property") }),
            _ => null
        };
    }

    public async Task<IActionResult> OnGetAsync(string name)
    {
        var services = HttpContext.RequestServices;
        var page = services.GetRequiredService<IDatabase>().Get<PortalPage>().ToArray()
            .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (page == null)
            return NotFound();

        // Pages marked Authenticated need a signed-in user in one of the page's roles.
        if (page.Authenticated)
        {
            if (User.Identity?.IsAuthenticated != true)
                return Challenge();
            if (page.Role?.Any(role => User.IsInRole(role)) != true)
                return Forbid();
        }

        // A Blazor page of widgets shows the built-in widgets it places.
        if (page.Type == PortalContentType.Blazor && page.Component?.Count > 0)
        {
            Title = page.Name;
            Widgets.AddRange(page.Component.Where(PortalComponentProvider.IsBuiltInComponent));
            return Page();
        }

        var configuration = services.GetRequiredService<IConfigurationService>();
        var root = PortalContentFiles.ResolveRoot(configuration.RepositoryDirectory, page.SourceModuleBase);
        var (xaml, script) = (page.XamlContent, page.PowerShellContent);
        if (page.ReadOnly || !string.IsNullOrWhiteSpace(page.SourceModule) || !services.GetRequiredService<IConfigurationPersistencePolicy>().IsDatabase<PortalPage>())
            (xaml, script) = PortalDefinitionFiles.Read(services.GetRequiredService<IFileService>(), root, "pages", page.Name, HttpContext.RequestAborted);
        if (xaml == null)
            return NotFound();

        script ??= string.Empty;
        var definition = new PortalRuntimeDefinition(page.Id, xaml, PortalContentFiles.Paths(root, "pages", page.Name).ScriptPath, script,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xaml + "\0" + script))), PortalXamlValidator.Validate(xaml), new Dictionary<string, string>(), false);

        var identityId = User.Identity?.IsAuthenticated == true ? (await services.GetRequiredService<UniversalAutomation.IIdentityService>().GetIdentityAsync())?.Id ?? 0 : 0;
        var sessions = services.GetRequiredService<PortalPageSessionManager>();
        var view = await sessions.OpenAsync(identityId, page.Name, new[] { definition }, null, HttpContext.RequestAborted);
        try
        {
            var values = view.Instances.First().Values;
            Title = page.Name;
            foreach (var text in XDocument.Parse(xaml).Descendants().Where(m => m.Name.LocalName == "TextBlock").Select(m => (string)m.Attribute("Text")))
            {
                var binding = text == null ? null : System.Text.RegularExpressions.Regex.Match(text, @"^\{Binding\s+Values\[(?<name>[^\]]+)\]");
                Texts.Add(binding?.Success == true
                    ? (values.Fields.TryGetValue(binding.Groups["name"].Value, out var value) ? Format(value) : string.Empty)
                    : text ?? string.Empty);
            }
        }
        finally
        {
            await sessions.CloseAsync(view.SessionId, identityId);
        }

        return Page();
    }

    private static string Format(Value value) => value.KindCase switch
    {
        Value.KindOneofCase.StringValue => value.StringValue,
        Value.KindOneofCase.NullValue => string.Empty,
        Value.KindOneofCase.BoolValue => value.BoolValue.ToString(),
        Value.KindOneofCase.NumberValue => value.NumberValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => JsonFormatter.Default.Format(value)
    };
}
