using System;
using System.Globalization;
using System.Threading.Tasks;
using UniversalAutomation.ViewModels;

namespace PowerShellUniversal
{
    /// <summary>
    /// Reads log text for the log viewer.
    /// </summary>
    public interface ILogViewerService
    {
        /// <summary>
        /// Formats the page of entries as text. The culture is optional, and the time zone may be
        /// null.
        /// </summary>
        Task<string> GetLogTextAsync(LogEntryPagedViewModel viewModel, CultureInfo culture = default, TimeZoneInfo timeZoneInfo = null);

        /// <summary>
        /// Gets a value indicating whether the file has more data to read
        /// </summary>
        bool HasMore(LogEntryPagedViewModel viewModel);
    }
}
