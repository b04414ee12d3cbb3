namespace PowerShellUniversal.Configuration
{
    public partial class ConfigurationFileSync : IConfigurationFileSync
    {
        private sealed partial record ModulePackage
        {
        }
    }
}
