/*
 * Sets and reads the global PowerShell module path, in both async and synchronous forms.
 */
using System.Threading.Tasks;

namespace PowerShellUniversal.Services;

public interface IPsModulePathProvider
{
    Task SetGlobalPsModulePathAsync();
    Task<string> GetGlobalPsModulePathAsync();

    void SetGlobalPsModulePath();
    string GetGlobalPsModulePath();
}
