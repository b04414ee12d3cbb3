/*
 * Resolves a service by type; T must be a reference type.
 */
namespace PowerShellUniversal
{
    public interface IClientServiceProvider
    {
        T GetService<T>() where T : class;
    }
}
