using System.Collections.Generic;

namespace PowerShellUniversal
{
    /// <summary>
    /// What the repository manifest declares: the root module loaded first and the modules the
    /// repository requires.
    /// </summary>
    public class RepositoryManifestInfo
    {
        public string RootModule { get; set; }

        public List<RequiredModuleSpecification> RequiredModules { get; set; } = new List<RequiredModuleSpecification>();
    }
}
