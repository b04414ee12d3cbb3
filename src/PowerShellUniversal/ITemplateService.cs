/*
 * Declares template operations: exporting from a configuration folder into a directory, importing
 * asynchronously with variables and an identity, and reading a template from package bytes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface ITemplateService
    {
        string Export(Template template, string configurationFolder, string exportDirectory);
        Task Import(string configurationFolder, IEnumerable<Variable> variables, Identity identity);
        Template Read(byte[] package);
    }
}
