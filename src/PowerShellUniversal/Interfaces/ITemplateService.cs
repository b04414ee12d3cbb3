/*
 * Lists the templates available for a given resource type.
 */
using PowerShellUniversal.Models;

namespace PowerShellUniversal.Interfaces
{
    public interface ITemplateService
    {
        IEnumerable<Template> GetTemplates(ResourceType type);
    }
}
