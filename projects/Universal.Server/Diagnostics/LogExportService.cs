using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PowerShellUniversal.Diagnostics
{
    /// <summary>
    /// Exports the log entries matching the parameters into a LogExport record: the record is
    /// stored when the export starts and completed with its content (text, JSON or CSV).
    /// </summary>
    public class LogExportService : ILogExportService
    {
        private readonly IDatabase _database;

        public LogExportService(IDatabase database)
        {
            _database = database;
        }

        public async Task StartExportAsync(Identity identity, LogExportParameters parameters)
        {
            var export = await _database.InsertAsync(new LogExport
            {
                Identity = identity,
                Timestamp = DateTime.UtcNow,
                Parameters = JsonConvert.SerializeObject(parameters),
                Type = parameters.Type
            });

            var entries = await _database.GetTable<LogEntry>().QueryAsync(query =>
            {
                if (parameters.Start.HasValue) query = query.Where(m => m.TimeStamp >= parameters.Start.Value);
                if (parameters.End.HasValue) query = query.Where(m => m.TimeStamp <= parameters.End.Value);
                if (!string.IsNullOrEmpty(parameters.Level)) query = query.Where(m => m.Level == parameters.Level);
                if (!string.IsNullOrEmpty(parameters.Resource)) query = query.Where(m => m.Resource == parameters.Resource);
                if (!string.IsNullOrEmpty(parameters.Scope)) query = query.Where(m => m.Scope == parameters.Scope);
                if (!string.IsNullOrEmpty(parameters.Feature)) query = query.Where(m => m.Feature == parameters.Feature);
                if (!string.IsNullOrEmpty(parameters.NodeName)) query = query.Where(m => m.NodeName == parameters.NodeName);
                if (!string.IsNullOrEmpty(parameters.Message)) query = query.Where(m => m.Message.Contains(parameters.Message));
                return Task.FromResult<System.Collections.Generic.IEnumerable<LogEntry>>(query.OrderBy(m => m.TimeStamp).ThenBy(m => m.LogId).ToArray());
            });

            export.Content = Format(entries.ToArray(), parameters.Type);
            export.Completed = DateTime.UtcNow;
            await _database.UpdateAsync(export);
        }

        internal static string Format(LogEntry[] entries, LogExportType type)
        {
            switch (type)
            {
                case LogExportType.Json:
                    return JsonConvert.SerializeObject(entries.Select(m => new { m.TimeStamp, m.Level, m.Scope, m.Feature, m.Resource, m.NodeName, m.Message, m.Exception }), Formatting.Indented);
                case LogExportType.Csv:
                    var csv = new StringBuilder("TimeStamp,Level,Scope,Feature,Resource,NodeName,Message,Exception\n");
                    foreach (var m in entries)
                    {
                        csv.AppendLine(string.Join(",", new[] { m.TimeStamp.ToString("o", CultureInfo.InvariantCulture), m.Level, m.Scope, m.Feature, m.Resource, m.NodeName, m.Message, m.Exception }.Select(Csv)));
                    }
                    return csv.ToString();
                default:
                    var text = new StringBuilder();
                    foreach (var m in entries)
                    {
                        text.AppendLine(LogViewerService.FormatEntry(m, CultureInfo.InvariantCulture, TimeZoneInfo.Utc));
                    }
                    return text.ToString();
            }
        }

        /// <summary>
        /// Quotes a CSV field, doubling quotes inside it: a"b becomes "a""b".
        /// </summary>
        internal static string Csv(string value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
