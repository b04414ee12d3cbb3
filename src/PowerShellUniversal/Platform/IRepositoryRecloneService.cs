/*
 * Re-clones the repository, either asynchronously or on a named computer.
 */
using System.Threading.Tasks;

namespace PowerShellUniversal.Platform;

public interface IRepositoryRecloneService
{
    Task RecloneRepositoryAsync();
    void RecloneRepositoryOnComputer(string computerName);
}
