using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Exports logs on behalf of an identity.
    /// </summary>
    public interface ILogExportService
    {
        /// <summary>
        /// Starts an export run with the given parameters.
        /// </summary>
        Task StartExportAsync(Identity identity, LogExportParameters parameters);
    }
}
