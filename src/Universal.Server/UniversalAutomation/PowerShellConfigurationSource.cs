/*
 * Holds a settings file path and hands it to a new PowerShellConfigurationProvider each time the
 * configuration builder calls Build.
 */
using Microsoft.Extensions.Configuration;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public class PowerShellConfigurationSource : IConfigurationSource
    {
        private readonly string _filePath;
        public PowerShellConfigurationSource(string filePath)
        {
            _filePath = filePath;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new PowerShellConfigurationProvider(_filePath);
        }
    }
}
