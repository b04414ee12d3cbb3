using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PowerShellUniversal.Models.Auditing;

namespace PowerShellUniversal.Diagnostics
{
    /// <summary>
    /// The audit log: audit records written by the services (IAuditingService) are stored as
    /// AuditLogEntry rows, which are queried page by page and exported as JSON or CSV.
    /// </summary>
    [Service(typeof(IAuditingService), ServiceLifetime.Transient)]
    public class AuditLogService : IAuditLogService, IAuditingService, ISynchronousAuditingService
    {
        private readonly IDatabase _database;

        public AuditLogService(IDatabase database)
        {
            _database = database;
        }

        public async Task WriteAsync(AuditRecord auditRecord, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _database.InsertAsync(ToEntry(auditRecord));
        }

        public void Write(AuditRecord auditRecord, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _database.Insert(ToEntry(auditRecord));
        }

        internal static AuditLogEntry ToEntry(AuditRecord record) => new()
        {
            TimestampUtc = record.TimestampUtc.Kind == DateTimeKind.Local ? record.TimestampUtc.ToUniversalTime() : record.TimestampUtc,
            Action = record.Action.ToString(),
            Feature = record.Feature ?? string.Empty,
            Resource = record.Resource?.Name ?? record.Resource?.Identifier ?? record.Resource?.Path ?? string.Empty,
            ResourceType = record.Resource?.Type,
            UserName = record.UserName,
            Success = record.Success,
            Outcome = record.Outcome,
            ErrorMessage = record.ErrorMessage,
            Data = record.Data is { Count: > 0 } ? JsonConvert.SerializeObject(record.Data) : null
        };

        public Task<QueryResult<AuditLogEntry>> QueryAsync(AuditLogQuery query, CancellationToken cancellationToken)
        {
            return _database.GetTable<AuditLogEntry>().QueryAsync(entries =>
            {
                var filtered = Sort(Filter(entries, query), query);
                var total = filtered.Count();
                var items = filtered.Skip(Math.Max(0, query.Skip)).Take(Math.Max(0, query.Take)).ToArray();
                return Task.FromResult(new QueryResult<AuditLogEntry> { Items = items, TotalCount = total });
            });
        }

        /// <summary>
        /// Every matching entry, in the query's order (paging is not applied).
        /// </summary>
        public async Task ExportAsync(AuditLogQuery query, AuditLogExportFormat format, Stream output, CancellationToken cancellationToken)
        {
            var entries = await _database.GetTable<AuditLogEntry>().QueryAsync(entries =>
                Task.FromResult<IEnumerable<AuditLogEntry>>(Sort(Filter(entries, query), query).ToArray()));

            await using var writer = new StreamWriter(output, new UTF8Encoding(false), 64 * 1024, leaveOpen: true);
            if (format == AuditLogExportFormat.Json)
            {
                await writer.WriteAsync(JsonConvert.SerializeObject(entries, Formatting.Indented));
            }
            else
            {
                await writer.WriteLineAsync("Id,TimestampUtc,Action,Feature,Resource,ResourceType,UserName,Success,Outcome,ErrorMessage,Data");
                foreach (var entry in entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await writer.WriteLineAsync(string.Join(",", new[]
                    {
                        entry.Id.ToString(CultureInfo.InvariantCulture), entry.TimestampUtc.ToString("o", CultureInfo.InvariantCulture),
                        entry.Action, entry.Feature, entry.Resource, entry.ResourceType, entry.UserName,
                        entry.Success ? "true" : "false", entry.Outcome, entry.ErrorMessage, entry.Data
                    }.Select(LogExportService.Csv)));
                }
            }
            await writer.FlushAsync(cancellationToken);
        }

        private static IQueryable<AuditLogEntry> Filter(IQueryable<AuditLogEntry> entries, AuditLogQuery query)
        {
            if (query.Start.HasValue) entries = entries.Where(m => m.TimestampUtc >= query.Start.Value);
            if (query.End.HasValue) entries = entries.Where(m => m.TimestampUtc <= query.End.Value);
            if (query.Action != null) entries = entries.Where(m => m.Action == query.Action);
            if (query.Feature != null) entries = entries.Where(m => m.Feature == query.Feature);
            if (query.Resource != null) entries = entries.Where(m => m.Resource == query.Resource);
            if (query.UserName != null) entries = entries.Where(m => m.UserName == query.UserName);
            if (query.Success.HasValue) entries = entries.Where(m => m.Success == query.Success.Value);
            if (!string.IsNullOrEmpty(query.SearchText))
            {
                var text = query.SearchText;
                entries = entries.Where(m => m.Action.Contains(text) || m.Feature.Contains(text) || m.Resource.Contains(text)
                    || (m.ResourceType != null && m.ResourceType.Contains(text)) || (m.UserName != null && m.UserName.Contains(text))
                    || (m.Outcome != null && m.Outcome.Contains(text)) || (m.ErrorMessage != null && m.ErrorMessage.Contains(text)));
            }
            return entries;
        }

        /// <summary>
        /// Sorts by the named field (TimestampUtc when none or another is named), then by Id.
        /// </summary>
        private static IQueryable<AuditLogEntry> Sort(IQueryable<AuditLogEntry> entries, AuditLogQuery query)
        {
            return query.SortField switch
            {
                nameof(AuditLogEntry.Action) => Order(entries, m => m.Action, query.SortDescending),
                nameof(AuditLogEntry.Feature) => Order(entries, m => m.Feature, query.SortDescending),
                nameof(AuditLogEntry.Resource) => Order(entries, m => m.Resource, query.SortDescending),
                nameof(AuditLogEntry.UserName) => Order(entries, m => m.UserName, query.SortDescending),
                nameof(AuditLogEntry.Success) => Order(entries, m => m.Success, query.SortDescending),
                nameof(AuditLogEntry.Outcome) => Order(entries, m => m.Outcome, query.SortDescending),
                _ => Order(entries, m => m.TimestampUtc, query.SortDescending)
            };
        }

        private static IQueryable<AuditLogEntry> Order<TKey>(IQueryable<AuditLogEntry> entries, Expression<Func<AuditLogEntry, TKey>> key, bool descending) =>
            descending ? entries.OrderByDescending(key).ThenByDescending(m => m.Id) : entries.OrderBy(key).ThenBy(m => m.Id);
    }
}
