using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UniversalAutomation.ViewModels;

namespace PowerShellUniversal.Diagnostics
{
    /// <summary>
    /// Reads a page of log entries (as the view model filters and orders them) from the database
    /// and renders it as text, one line per entry, in the page's order.
    /// </summary>
    public class LogViewerService : ILogViewerService
    {
        private readonly IDatabase _database;

        public LogViewerService(IDatabase database)
        {
            _database = database;
        }

        public async Task<string> GetLogTextAsync(LogEntryPagedViewModel viewModel, CultureInfo culture = default, TimeZoneInfo timeZoneInfo = null)
        {
            await viewModel.PopulatePage(_database);

            culture ??= CultureInfo.CurrentCulture;
            timeZoneInfo ??= TimeZoneInfo.Local;

            var text = new StringBuilder();
            foreach (var entry in viewModel.Page ?? Enumerable.Empty<LogEntry>())
            {
                text.AppendLine(FormatEntry(entry, culture, timeZoneInfo));
            }
            return text.ToString();
        }

        /// <summary>
        /// True while entries past this page remain: with Skip 0, a page of 25 and a total of 30
        /// there are 5 more.
        /// </summary>
        public bool HasMore(LogEntryPagedViewModel viewModel)
        {
            var read = Math.Max(0, viewModel.Skip) + (viewModel.Page?.Count() ?? 0);
            return viewModel.Total.HasValue && read < viewModel.Total.Value;
        }

        /// <summary>
        /// Stored timestamps are UTC; they are shown in the given time zone.
        /// </summary>
        internal static string FormatEntry(LogEntry entry, CultureInfo culture, TimeZoneInfo timeZoneInfo)
        {
            var time = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(entry.TimeStamp, DateTimeKind.Utc), timeZoneInfo);
            var line = $"{time.ToString("G", culture)} [{entry.Level}] {entry.Message}";
            return string.IsNullOrEmpty(entry.Exception) ? line : line + Environment.NewLine + entry.Exception;
        }
    }
}
