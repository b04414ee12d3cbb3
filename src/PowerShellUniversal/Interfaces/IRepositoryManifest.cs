/*
 * Reads the repository manifest, or creates one for a root module.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface IRepositoryManifest
{
    RepositoryManifestInfo GetRepositoryManifest();

    void CreateRepositoryManifest(string rootModule);
}
