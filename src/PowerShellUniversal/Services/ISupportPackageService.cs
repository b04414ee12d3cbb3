/*
 * Builds a support package file and returns its FileInfo. The call can be cancelled.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Services;

public interface ISupportPackageService
{
    Task<FileInfo> CreateAsync(CancellationToken cancellationToken = default);
}
