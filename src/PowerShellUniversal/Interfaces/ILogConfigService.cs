/*
 * Single synchronous Configure call with no arguments or result.
 */
namespace PowerShellUniversal.Interfaces
{
    public interface ILogConfigService
    {
        void Configure();
    }
}
