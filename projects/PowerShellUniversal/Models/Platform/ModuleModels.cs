namespace PowerShellUniversal
{
    /// <summary>
    /// A module a repository or configuration requires, as written in a manifest's RequiredModules:
    /// a name and optionally a minimum, exact or maximum version.
    /// </summary>
    public class RequiredModuleSpecification
    {
        public string Name { get; set; }

        public string ModuleVersion { get; set; }

        public string RequiredVersion { get; set; }

        public string MaximumVersion { get; set; }
    }

    /// <summary>
    /// One module in a page of module search results.
    /// </summary>
    public class ModuleInfo
    {
    }
}
