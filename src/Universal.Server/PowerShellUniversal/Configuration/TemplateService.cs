/*
 * Lists PowerShell templates stored as .ps1 files under a Templates folder in the configuration
 * repository, with one subfolder for each resource type. Each file becomes a Template named after
 * its file name without the extension, with the file text as its content. The text is decoded
 * through ConfigurationTextEncoding only when a persistence policy is supplied and reports that
 * scripts are kept in the database. Otherwise the file is read as plain text.
 */
using PowerShellUniversal.Interfaces;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace PowerShellUniversal.Configuration
{
    using Template = PowerShellUniversal.Interfaces.Template;

    [Service(typeof(Interfaces.ITemplateService), Lifetime = ServiceLifetime.Transient, RequiresDatabase = false)]
    public class TemplateService : Interfaces.ITemplateService
    {

        private readonly IConfigurationService _configurationService;
        private readonly IConfigurationPersistencePolicy _policy;

        /// <summary>
        /// The policy is optional; when it is null, templates are always read as plain text.
        /// </summary>
        public TemplateService(IConfigurationService configurationService, IConfigurationPersistencePolicy policy = null)
        {
            _configurationService = configurationService;
            _policy = policy;
        }

        public IEnumerable<Template> GetTemplates(ResourceType type)
        {
            var templates = Path.Combine(_configurationService.RepositoryDirectory, "Templates");

            // Only App, AppPage, Endpoint and Script map to folders; any other ResourceType throws
            // NotImplementedException before the disk is touched.
            var folder = type switch
            {
                ResourceType.App => Path.Combine(templates, "App"),
                ResourceType.AppPage => Path.Combine(templates, "AppPage"),
                ResourceType.Endpoint => Path.Combine(templates, "Endpoint"),
                ResourceType.Script => Path.Combine(templates, "Script"),
                _ => throw new System.NotImplementedException()
            };
                
            // A missing folder is not an error and yields an empty list.
            if (!Directory.Exists(folder))
            {
                return System.Array.Empty<Template>();
            }

            // Select is deferred, so the files are read when the caller enumerates the result, and
            // each enumeration reads them again.
            return Directory.GetFiles(folder, "*.ps1").Select(file => new Template
            {
                Name = Path.GetFileNameWithoutExtension(file),
                Content = _policy?.IsDatabase<Script>() == true ? ConfigurationTextEncoding.Decode(File.ReadAllBytes(file), file).Text : File.ReadAllText(file)
            });
        }
    }
}
