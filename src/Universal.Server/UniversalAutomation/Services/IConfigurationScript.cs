/*
 * Contract for one kind of configuration item: ReadAsync loads items, WriteAsync and RemoveAsync
 * persist changes for an identity, and ShouldRead picks which changed relative paths concern it.
 */
using System;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation.Services
{
    public interface IConfigurationScript
    {
        void PushItem(object item);
        Task<ConfigurationResult> ReadAsync(bool initialSync = false);

        Task WriteAsync(object item, Identity identity);
        Task RemoveAsync(object item, Identity identity);
        Type Type { get; }
        string FileName { get; }

        bool ShouldRead(string relativePath);
    }
}
