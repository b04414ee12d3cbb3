/*
 * Single asynchronous call that sends telemetry and takes no arguments.
 */
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface ITelemetryService
    {
        Task SendAsync();
    }
}
