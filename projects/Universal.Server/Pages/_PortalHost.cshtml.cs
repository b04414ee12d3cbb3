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

    /// <summary>The antiforgery request token the page's Script Form widgets post back.</summary>
    public string Token { get; private set; }

    /// <summary>The run a Script Form widget (by its index among <see cref="Widgets"/>) just posted: its job, or why it was refused.</summary>
    public (int Widget, long? JobId, string Error)? Run { get; private set; }

    /// <summary>
    /// The Blazor component of a built-in widget and its parameters from the widget's properties;
    /// null for a built-in widget this server has no component for.
    /// </summary>
    public (System.Type Type, object Parameters)? Component(PortalComponentInstance widget)
    {
        string Property(string name) => widget.Properties?.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        return widget.Name switch
        {
            "Script Form" => (typeof(Universal.Server.Portal.ScriptForm), new { Script = Property("Script"), Widget = Widgets.IndexOf(widget), Token,
                JobId = Run?.Widget == Widgets.IndexOf(widget) ? Run?.JobId : null, Error = Run?.Widget == Widgets.IndexOf(widget) ? Run?.Error : null }),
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
            Token = services.GetRequiredService<Microsoft.AspNetCore.Antiforgery.IAntiforgery>().GetAndStoreTokens(HttpContext).RequestToken;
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

    /// <summary>
    /// A Script Form widget posted: its script runs as a portal job of the signed-in user, through
    /// the portal's RunScript with the portal's checks (portal role, the script's roles and tags,
    /// its execute permission, the parameter rules), and the page shows the job once it finished.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(string name, int widget)
    {
        var result = await OnGetAsync(name);
        if (result is not PageResult || widget < 0 || widget >= Widgets.Count || Widgets[widget].Name != "Script Form")
            return result is PageResult ? BadRequest() : result;
        if (User.Identity?.IsAuthenticated != true)
            return Challenge();

        var services = HttpContext.RequestServices;
        var database = services.GetRequiredService<IDatabase>();
        var script = Universal.Server.Portal.ScriptForm.Find(database, Widgets[widget].Properties?.FirstOrDefault(m => string.Equals(m.Name, "Script", StringComparison.OrdinalIgnoreCase))?.Value);
        if (script == null)
            return NotFound();
        var options = new Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions();
        options.Parameters.Add(Request.Form.Where(m => m.Key.StartsWith("parameter.", StringComparison.Ordinal) && !string.IsNullOrEmpty(m.Value))
            .Select(m => new Daldevel.PowerShellUniversal.Admin.V1.JobRunParameter { Name = m.Key["parameter.".Length..], Value = m.Value.ToString() }));
        try
        {
            using var context = services.GetRequiredService<IIntegratedAuthCache>().CreateContextScope(User);
            using var current = services.GetRequiredService<IIntegratedRequestContextAccessor>().Push(context.Context);
            var run = await ActivatorUtilities.GetServiceOrCreateInstance<AdminPortalGrpcService>(services)
                .RunScript(new Daldevel.PowerShellUniversal.Admin.V1.RunScriptRequest { ScriptId = script.Id.ToString(), Options = options }, new FormCallContext(HttpContext));
            var reference = AdminJobGrpcService.ParseJobId(run.JobId);
            var job = reference.Id > 0 ? await database.GetTable<Job>().GetAsync(reference.Id) : await database.GetTable<Job>().FirstOrDefaultAsync(m => m.RunId == reference.RunId);
            Run = (widget, (await services.GetRequiredService<UniversalAutomation.IJobService>().WaitJobAsync(job, 60)).Id, null);
        }
        catch (Grpc.Core.RpcException exception)
        {
            Run = (widget, null, exception.Status.Detail);
        }
        return Page();
    }

    /// <summary>The form post as the call of a portal gRPC method: its HTTP request, user and cancellation.</summary>
    private sealed class FormCallContext(HttpContext http) : Grpc.Core.ServerCallContext
    {
        private readonly Dictionary<object, object> _state = new() { ["__HttpContext"] = http };
        protected override string MethodCore => "/daldevel.powershelluniversal.admin.v1.PortalExperienceService/RunScript";
        protected override string HostCore => http.Request.Host.Value;
        protected override string PeerCore => http.Connection.RemoteIpAddress?.ToString();
        protected override DateTime DeadlineCore => DateTime.MaxValue;
        protected override Grpc.Core.Metadata RequestHeadersCore { get; } = new();
        protected override CancellationToken CancellationTokenCore => http.RequestAborted;
        protected override Grpc.Core.Metadata ResponseTrailersCore { get; } = new();
        protected override Grpc.Core.Status StatusCore { get; set; }
        protected override Grpc.Core.WriteOptions WriteOptionsCore { get; set; }
        protected override Grpc.Core.AuthContext AuthContextCore => new(null, new Dictionary<string, List<Grpc.Core.AuthProperty>>());
        protected override IDictionary<object, object> UserStateCore => _state;
        protected override Grpc.Core.ContextPropagationToken CreatePropagationTokenCore(Grpc.Core.ContextPropagationOptions options) => throw new NotSupportedException();
        protected override Task WriteResponseHeadersAsyncCore(Grpc.Core.Metadata responseHeaders) => Task.CompletedTask;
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
