/*
 * Reads PowerShell template scripts for one resource type from a folder under the configuration
 * repository directory. Each supported type maps to its own subfolder of Templates. Each .ps1 file
 * found there becomes a Template whose name is the file name without its extension and whose
 * content is the file's full text. A missing folder gives an empty result, and an unsupported type
 * throws.
 */
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;

namespace Universal.Server.Services.Configuration
{
    [PowerShellUniversal.Service(typeof(ITemplateService), ServiceLifetime.Transient, false)]
    public class TemplateService : ITemplateService
    {
        public TemplateService(IConfigurationService configurationService) {
            this.configurationService = configurationService;
        }
        
        public IEnumerable<Template> GetTemplates(ResourceType type)
        {
            var path = Path.Combine(configurationService.RepositoryDirectory, "Templates");
            string templateDirectory;

            // For example, AppPage resolves to <RepositoryDirectory>/Templates/AppPage.
            switch (type)
            {
                case ResourceType.App:
                    {
                        templateDirectory = Path.Combine(path, "App");
                        break;
                    }
                case ResourceType.AppPage:
                    {
                        templateDirectory = Path.Combine(path, "AppPage");
                        break;
                    }
                case ResourceType.Endpoint:
                    {
                        templateDirectory = Path.Combine(path, "Endpoint");
                        break;
                    }
                case ResourceType.Script:
                    {
                        templateDirectory = Path.Combine(path, "Script");
                        break;
                    }
                default:
                    // Any ResourceType value not listed above throws here, before any disk access.
                    throw new NotImplementedException();
            }

            if (!Directory.Exists(templateDirectory))
                return Array.Empty<Template>();

            // The file list is taken now and does not include subfolders. Because Select is lazy,
            // each file's text is read only when the result is enumerated, and again on every
            // further enumeration.
            return Directory.GetFiles(templateDirectory, "*.ps1").Select(file => new Template {
                Name = Path.GetFileNameWithoutExtension(file),
                Content = File.ReadAllText(file)
            });
        }

        private IConfigurationService configurationService;
    }
}
