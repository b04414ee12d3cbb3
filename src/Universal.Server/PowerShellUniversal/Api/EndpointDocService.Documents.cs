/*
 * Builds and serves OpenAPI JSON documents for endpoint documentation sets, kept in memory under
 * their lowercased URL. RegisterDocument, UnregisterDocument and CacheDocs mark the cache stale by
 * changing a version Guid. LoadDocs compares that version with the last one it built and, under a
 * one-permit semaphore, rebuilds each registered set from its database row, running its PowerShell
 * definition to fill components. Handle matches a request path to a registered set or the built-in
 * /endpoints.json, rebuilds if needed, checks authentication and roles, then writes a per-request
 * copy as OpenAPI v3. GetUrls feeds the same list to Swagger UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Interfaces;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Validations;
using Microsoft.OpenApi.Writers;
using Microsoft.PowerShell;
using PowerShellUniversal.Interfaces;
using Swashbuckle.AspNetCore.SwaggerGen;
using YamlDotNet.Serialization;

namespace PowerShellUniversal.Api;

[Service(typeof(IEndpointDocService), ServiceLifetime.Singleton)]
public partial class EndpointDocService : IEndpointDocService
{
    private readonly IDatabase _database;
    private readonly IConfiguration _configuration;
    private readonly IDeserializer _deserializer;
    private readonly IConfigurationService _configService;
    private readonly ILogger _logger;
    private readonly ISchemaGenerator _schemaGenerator;
    /// <summary>
    /// Snapshot of the anonymous-documentation setting, refreshed on each cache rebuild.
    /// </summary>
    private bool _anonymousAccess;
    private readonly Platform.IPathService _pathService;
    /// <summary>
    /// LoadDocs rebuilds only when this differs from _previousVersion, so assigning a fresh Guid
    /// here marks the cache stale.
    /// </summary>
    private Guid _version;
    private Guid _previousVersion;
    private readonly IUniversalAuthorizationService _authorizationService;
    private readonly IUniversalEndpointDataSource _endpointDataSource;
    /// <summary>
    /// One permit, so at most one LoadDocs rebuild runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Keys are lowercased URLs; values start as the registered objects and are replaced by
    /// database rows carrying a built OpenApiDocument after each rebuild.
    /// </summary>
    private readonly Dictionary<string, EndpointDocumentation> _documentation = new();

    public EndpointDocService(IDatabase database, IConfiguration configuration, IConfigurationService configService,
        ILogger<IEndpointDocService> logger, IOptions<SchemaGeneratorOptions> schemaGeneratorOptions,
        IOptions<Microsoft.AspNetCore.Mvc.JsonOptions> jsonOptions, Platform.IPathService pathService, IUniversalAuthorizationService authorizationService, IUniversalEndpointDataSource endpointDataSource)
    {
        _database = database;
        _configuration = configuration;
        _configService = configService;
        // Static handle to the most recently constructed instance.
        Instance = this;
        _logger = logger;

        // The options are copied so the converter inserted below does not change the shared MVC
        // JSON options.
        var serializerOptions = new System.Text.Json.JsonSerializerOptions(jsonOptions.Value.JsonSerializerOptions);
        // Index 0 gives the string enum converter precedence over any existing converters, so
        // generated schemas describe enums as names.
        serializerOptions.Converters.Insert(0, new System.Text.Json.Serialization.JsonStringEnumConverter());

        _schemaGenerator = new SchemaGenerator(schemaGeneratorOptions.Value, new JsonSerializerDataContractResolver(serializerOptions));
        // Matches YAML keys written in PascalCase.
        _deserializer =  new DeserializerBuilder().WithNamingConvention(YamlDotNet.Serialization.NamingConventions.PascalCaseNamingConvention.Instance)
            .Build();
        _pathService = pathService;
        _authorizationService = authorizationService;
        _endpointDataSource = endpointDataSource;
    }
    public static EndpointDocService Instance { get; private set; }

    public void CacheDocs()
    {
        // A new version makes the next LoadDocs rebuild; NotifyChange lets the endpoint data
        // source react to the change.
        _version = Guid.NewGuid();
        _endpointDataSource.NotifyChange();
    }

    private bool IsDocumentUrl(string? url)
    {
        // Lowercasing both here and at registration makes the lookup case-insensitive; a null URL
        // is never a document.
        return url is not null && _documentation.ContainsKey(url.ToLower());
    }

    private bool AllowsAnonymousApiDocumentation()
    {
        var settings = _database.Get<Settings>();
        // Reads only the first settings row; no rows means anonymous access is off.
        return settings.FirstOrDefault()?.AnonymousApiDocumentation ?? false;
    }

    public async Task<bool> IsSecureDocumentUrlAsync(string? url)
    {
        var anonymousAccess = AllowsAnonymousApiDocumentation();

        // Swagger pages and /endpoints.json are secured unless anonymous documentation is enabled;
        // registered documents use their own Authentication flag and any other URL is reported as
        // not secured.
        if (url.StartsWith("/swagger", StringComparison.OrdinalIgnoreCase))
        {
            return !anonymousAccess;
        }

        if (url.EqualsIgnoreCase("/endpoints.json"))
        {
            return !anonymousAccess;
        }

        if (!IsDocumentUrl(url))
        {
            return false;
        }

        // Rebuilding first means the Authentication flag is read from the current database row
        // rather than the registered object.
        await LoadDocs();

        var document = _documentation[url.ToLower()];
        return document.Authentication;
    }

    private async Task LoadDocs()
    {
        // Lock-free early exit when nothing changed since the last rebuild.
        if (_version == _previousVersion)
        {
            // Doc cache is still valid

            return;
        }

        var acquired = false;
        try
        {
            // Waits at most one second; on timeout the old cache is kept and the versions still
            // differ, so a later call retries the rebuild.
            if (!(acquired = await _semaphore.WaitAsync(1000)))
            {
                _logger.LogWarning("Failed to acquire semaphore for caching endpoint documentation");

                return;
            }

            _logger.LogDebug("Caching endpoint documentation");

            _logger.LogInformation("Caching endpoint documentation");

            _anonymousAccess = AllowsAnonymousApiDocumentation();

            _logger.LogDebug($"{_anonymousAccess} - Anonymous Access");

            // Only rows whose URL is already registered are rebuilt; rows without a URL or
            // registration are skipped with a warning.
            foreach (var documentation in _database.GetTable<EndpointDocumentation>().Get())
            {
                if (documentation.Url is null)
                {
                    _logger.LogWarning("Endpoint documentation {Name} does not have a URL", documentation.Name);
                    continue;
                }

                _logger.LogDebug("Caching endpoint documentation for {Endpoint}", documentation.Url);

                if (!_documentation.TryGetValue(documentation.Url.ToLower(), out var documentedEndpoint))
                {
                    _logger.LogWarning("Endpoint documentation {Name} does not have a documentation", documentation.Name);
                    continue;
                }

                List<OpenApiServer>? servers = null;
                // A configured base path becomes the single server entry so clients prefix
                // operation paths with it.
                if (_configService.GetSettings().Kestrel.BasePath.IsNotNullOrEmpty())
                {
                    servers = new List<OpenApiServer>(1) { new OpenApiServer() { Url = _configService.GetSettings().Kestrel.BasePath } };
                }

                OpenApiDocument document = new OpenApiDocument
                {
                    Servers = servers,
                    Info = new OpenApiInfo
                    {
                        Description = documentation.Description,
                        Title = documentation.Name,
                        Contact = new OpenApiContact
                        {
                            Email = documentation.ContactEmail,
                            Name = documentation.ContactName,
                            Url = documentation.ContactUrl.IsNotNullOrEmpty() ? new Uri(documentation.ContactUrl) : null
                        },
                        Version = documentation.Version,
                        License = new OpenApiLicense
                        {
                            Name = documentation.LicenseName,
                            Url = documentation.LicenseUrl.IsNotNullOrEmpty() ? new Uri(documentation.LicenseUrl) : null
                        },
                        TermsOfService = documentation.TermsOfServiceUrl.IsNotNullOrEmpty() ? new Uri(documentation.TermsOfServiceUrl) : null
                    },
                    SecurityRequirements = new List<OpenApiSecurityRequirement>
                    {
                        new OpenApiSecurityRequirement
                        {
                            { new OpenApiSecurityScheme {
                                // Applies the Bearer scheme, defined further down in Components,
                                // to the whole document.
                                Reference = new OpenApiReference {Type = ReferenceType.SecurityScheme, Id = "Bearer"}
                            }, new List<string>() }
                        }
                    },
                    Components = new OpenApiComponents()
                };
                
                if (documentation.Definition.IsNotNullOrEmpty())
                {
                    try
                    {
                        // Each definition runs in its own runspace, disposed at the end of this
                        // block.
                        using var powerShell = System.Management.Automation.PowerShell.Create();

                        var initialState = InitialSessionState.CreateDefault();

                        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                        {
                            // Only make sure on Windows, because Linux and macOS wouldn't have a policy
                            initialState.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
                        }
                        using var runspace = RunspaceFactory.CreateRunspace(initialState);
                        runspace.Name = nameof(EndpointDocService);
                        runspace.Open();

                        powerShell.Runspace = runspace;

                        // This first pipeline sets $Repository and registers the Documentation
                        // type accelerator so the definition script can use [Documentation]; the
                        // commands are then cleared so the definition runs as a separate pipeline.
                        powerShell.AddCommand("Set-Variable")
                            .AddParameter("Name", "Repository")
                            .AddParameter("Value", _configService.RepositoryDirectory);
                        powerShell.AddScript("$accelerator = [PSObject].Assembly.GetType('System.Management.Automation.TypeAccelerators')\n$accelerator::Add('Documentation', 'PowerShellUniversal.DocumentationAttribute')");
                        powerShell.Invoke();
                        powerShell.Commands.Clear();

                        powerShell.AddScript(documentation.Definition);
                        var result = powerShell.Invoke();

                        // Components are read from the definition text after the script has run in
                        // the runspace.
                        LoadComponents(document.Components, documentation.Definition);
                    }
                    catch (Exception ex)
                    {
                        // A failing definition is logged and the document is still cached, with
                        // only the components loaded before the failure.
                        _logger.LogError(ex, "Failed to load endpoint documentation for {Endpoint}", documentation.Url);
                    }
                }

                // Assigned after LoadComponents, so any security schemes set during loading are
                // replaced by this single Bearer entry.
                document.Components.SecuritySchemes = new Dictionary<string, OpenApiSecurityScheme>
                {
                    { "Bearer", new OpenApiSecurityScheme
                    {
                        Description = "App Token for accessing the API",
                        Type = SecuritySchemeType.Http,
                        Name = "Authorization",
                        In = ParameterLocation.Header,
                        Scheme = "bearer",
                        BearerFormat = "JWT"
                    } }
                };

                documentation.OpenApiDocument = document;

                // Stores the database row in place of the registered object, so later lookups see
                // its built OpenApiDocument.
                _documentation[documentation.Url.ToLower()] = documentation;
            }

            // Set only after every row is processed; an exception outside the per-document catch
            // leaves the versions different so the next call rebuilds.
            _previousVersion = _version;
        }
        finally
        {
            if (acquired)
            {
                _semaphore.Release();
            }
        }
    }

    public void RegisterDocument(EndpointDocumentation document)
    {
        // A URL already present keeps its first registration and the version is not changed.
        if (document.Url is null || _documentation.ContainsKey(document.Url.ToLower()))
        {
            return;
        }

        _documentation.Add(document.Url.ToLower(), document);
        // Changing both fields guarantees they differ, so the next LoadDocs rebuilds.
        _version = Guid.NewGuid();
        _previousVersion = Guid.Empty;
        _endpointDataSource.NotifyChange();
    }

    public void UnregisterDocument(EndpointDocumentation document)
    {
        if (document.Url is null || !_documentation.ContainsKey(document.Url.ToLower()))
        {
            return;
        }

        // The row for this URL is no longer rebuilt or served after the next rebuild.
        _documentation.Remove(document.Url.ToLower());
        _version = Guid.NewGuid();
        _previousVersion = Guid.Empty;
        _endpointDataSource.NotifyChange();
    }

    public IEnumerable<string> GetDocumentationUrls()
    {
        foreach (var url in _documentation.Keys)
        {
            yield return url;
        }

        // The built-in endpoints document is always listed last.
        yield return "/endpoints.json";
    }

    /// <summary>
    /// Returns true when the response was written here (document, 401 or 403) and false to let the
    /// pipeline continue.
    /// </summary>
    public async Task<bool> Handle(HttpContext context)
    {
        EndpointDocumentation? document = null;

        // We're in the middleware for post-routed requests, so we need to manually check the documentation
        if (IsDocumentUrl(context.Request.Path.Value))
        {
            // Get the document from the route
            if (context.Request.Path.Value != null)
            {
                // This first lookup only establishes that the path is registered; the entry is
                // read again after LoadDocs.
                document = _documentation[context.Request.Path.Value.ToLower()];
            }
        }
        else if (context.Request.Path.Value?.EqualsIgnoreCase("/endpoints.json") == true)
        {
            List<OpenApiServer>? servers = null;
            if (_configService.GetSettings().Kestrel.BasePath.IsNotNullOrEmpty())
            {
                servers = new List<OpenApiServer>(1) { new OpenApiServer() { Url = _configService.GetSettings().Kestrel.BasePath } };
            }

            // Built fresh on each request and never stored in the cache.
            document = new EndpointDocumentation
            {
                Name = "Endpoints",
                Description = "PowerShell Universal API Endpoints",
                Url = "endpoints.json",
                OpenApiDocument = new OpenApiDocument()
                {
                    Info = new OpenApiInfo()
                    {
                        Title = "Endpoints"
                    },
                    Servers = servers
                }
            };
        }
        else
        {
            return false;
        }

        if (document is null)
        {
            return false;
        }

        await LoadDocs();

        // A rebuild replaces dictionary values, so the entry is fetched again to get the rebuilt
        // OpenApiDocument.
        if (context.Request.Path.Value?.EqualsIgnoreCase("/endpoints.json") == false)
        {
            document = _documentation[context.Request.Path.Value.ToLower()];
        }

        ClaimsPrincipal? claims = null;
        if (document.Authentication)
        {
            // An unauthenticated request is run through the authorization service, told whether
            // any enabled Windows authentication method exists; failure ends with 401.
            if (context.User.Identity is not null && context.User.Identity.IsAuthenticated == false)
            {
                var result = await _authorizationService.AuthorizedAsync(context, document.Role, _database.AuthenticationMethods.Where(m => m.Type == AuthenticationMethodType.Windows && m.Disabled == false).Exists());

                if (!result.Success)
                {
                    context.Response.StatusCode = 401;
                    return true;
                }

                claims = result.ClaimsPrincipal;
            }
            else if (document.Role != null)
            {
                if (!document.Role.Any(context.User.IsInRole))
                {
                    context.Response.StatusCode = 403;
                    return true;
                }
            }

            // Without claims from the authorization service, the request's own user is passed to
            // ProcessDocument.
            if (claims == null)
            {
                claims = context.User;
            }
        }

        var stringWriter = new StringWriter();
        var openApiWriter = new OpenApiJsonWriter(stringWriter);

        // The copy gives ProcessDocument a fresh document per request, though Components, Info and
        // the lists are shared references with the cached one.
        var clone = document.OpenApiDocument == null ? null : CreateRequestDocument(document.OpenApiDocument);

        ProcessDocument(clone, claims);
        // With no OpenApiDocument the clone is null and the response body is an empty string.
        clone?.SerializeAsV3(openApiWriter);

        var contentResult = new ContentResult {
            Content = stringWriter.ToString(),
            ContentType = "application/json"
        };

        // Executed directly because this runs in middleware, outside any MVC action.
        await contentResult.ExecuteResultAsync(new() { HttpContext = context, RouteData = new() });

        return true;
    }

    /// <summary>
    /// Copies only the four top-level properties, so nothing else from the cached document appears
    /// in the response.
    /// </summary>
    private static OpenApiDocument CreateRequestDocument(OpenApiDocument document)
    {
        return new OpenApiDocument
        {
            Components = document.Components,
            Info = document.Info,
            SecurityRequirements = document.SecurityRequirements,
            Servers = document.Servers
        };
    }

    public IEnumerable<Swashbuckle.AspNetCore.SwaggerUI.UrlDescriptor> GetUrls()
    {
        // Prefix for every listed URL, taken from configuration.
        var basePath = _configuration["Kestrel:BasePath"];

        // The management API is listed unless Api:HideManagementDoc parses as true; a missing or
        // unparsable value keeps it listed.
        if (!bool.TryParse(_configuration["Api:HideManagementDoc"], out var b) || b == false)
        {
            yield return new Swashbuckle.AspNetCore.SwaggerUI.UrlDescriptor() { Name = "PowerShell Universal Management API", Url = basePath + "/swagger/v1/swagger.json" };
        }

        // Listed from the database rows themselves, each with its stored URL.
        foreach (var item in _database.GetTable<EndpointDocumentation>().Get())
        {
            yield return new Swashbuckle.AspNetCore.SwaggerUI.UrlDescriptor() { Name = item.Name, Url = basePath + item.Url };
        }
        yield return new Swashbuckle.AspNetCore.SwaggerUI.UrlDescriptor() { Name = "Endpoints", Url = basePath + "/endpoints.json" };
    }

    private IEnumerable<Endpoint> GetEndpointsForDocument(string name)
    {
        // An unknown name leaves document null, so the final query returns the endpoints with no
        // documentation, the same as "Endpoints".
        var document = _database.GetTable<EndpointDocumentation>().FirstOrDefault(m => m.Name == name);

        if (name.EqualsIgnoreCase("Endpoints"))
        {
            // The built-in "Endpoints" set covers every endpoint not assigned to a documentation
            // set.
            return _database.GetTable<Endpoint>().Where(m => m.Documentation == null).ToArray();
        }

        return _database.GetTable<Endpoint>().Where(m => m.Documentation == document).ToArray();
    }
}
