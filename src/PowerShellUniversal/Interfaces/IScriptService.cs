/*
 * Script model service contract that adds lookup by name and renders a script's documentation as a
 * string.
 */
using System.ComponentModel.DataAnnotations;
using System.Management.Automation.Language;
using System.ServiceModel;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Auditing;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Interfaces
{
    [ServiceContract]
    public interface IScriptService : IModelService<Script>
    {
        /// <summary>
        /// The name arrives wrapped in a StringRequest rather than as a bare string.
        /// </summary>
        Task<Script> GetByName(StringRequest name);
        string RenderScriptDocumentation(Script script);
    }
}
