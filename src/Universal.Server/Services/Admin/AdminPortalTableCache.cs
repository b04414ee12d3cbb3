/*
 * Builds a table of column names and cell rows from a job's stored PowerShell pipeline output, and
 * caches it per job id. GetAsync answers from the memory cache when it can. Otherwise it reads the
 * job's output record, deserializes it, turns collections into rows, and maps each value through
 * DictionaryValue and MapCell. Each snapshot is cached for five minutes, and its estimated byte
 * size counts against the cache limit.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Collections;
using System.Linq.Expressions;
using System.Management.Automation;
using Daldevel.PowerShellUniversal.Admin.V1;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Immutable, size-bounded snapshots of a portal job's table output.
/// </summary>
internal sealed class AdminPortalTableCache : IDisposable
{
    /// <summary>
    /// With SizeLimit set, every entry must give a Size. Entries are evicted once their summed
    /// estimates would pass 64 MiB.
    /// </summary>
    private readonly MemoryCache _cache = new(new MemoryCacheOptions { SizeLimit = 64 * 1024 * 1024 });

    internal async Task<Snapshot> GetAsync(PowerShellUniversal.IDatabase database, long jobId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_cache.TryGetValue(jobId, out Snapshot? cached) && cached is not null)
        {
            return cached;
        }

        var table = await database.GetTable<PowerShellUniversal.JobPipelineOutput>()
            .FirstOrDefaultAsync(output => output.JobId == jobId);
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(table?.Data))
        {
            // Blank or missing output returns an empty snapshot without caching it, so a later
            // call queries the database again.
            return new([], []);
        }

        var deserialized = PSSerializer.Deserialize(table.Data);
        var outer = deserialized as PSObject;
        var unwrapped = outer?.BaseObject ?? deserialized;
        // Strings and dictionaries are enumerable but stand for one value, so they are not split
        // into rows. Any other non-collection result becomes a single row.
        IEnumerable<object?> values = unwrapped is IEnumerable enumerable && unwrapped is not string and not IDictionary
            ? enumerable.Cast<object?>()
            : [deserialized];
        var rows = values.Where(item => item is not null).Select(PSObject.AsPSObject).ToArray();
        if (rows.Length == 0)
        {
            return new([], []);
        }

        // Columns follow the first row's key or property order.
        var first = rows[0];
        var columns = first.BaseObject is IDictionary firstDictionary
            ? firstDictionary.Keys.Cast<object>().Select(key => key.ToString() ?? "").ToArray()
            : first.Properties.Select(property => property.Name).ToArray();
        var mappedRows = new List<PortalTableRow>(rows.Length);
        // The size is a rough byte estimate: 128, plus for each column 32 and two bytes per
        // character. Columns "Name" and "Id" give 128+40+36=204.
        var estimatedSize = 128L + columns.Sum(column => 32 + column.Length * 2L);
        foreach (var row in rows)
        {
            token.ThrowIfCancellationRequested();
            var mapped = new PortalTableRow();
            estimatedSize += 64;
            foreach (var column in columns)
            {
                var value = row.BaseObject is IDictionary dictionary
                    ? DictionaryValue(dictionary, column)
                    : row.Properties[column]?.Value;
                var cell = MapCell(value);
                mapped.Cells.Add(cell);
                // Each cell adds 96 plus two bytes per character of its three strings.
                estimatedSize += 96 + 2L * (cell.Text.Length + cell.Icon.Length + cell.AlertType.Length);
            }
            mappedRows.Add(mapped);
        }

        // Checking again here means a cancelled call caches nothing.
        token.ThrowIfCancellationRequested();
        var snapshot = new Snapshot(columns, mappedRows);
        _cache.Set(jobId, snapshot, new MemoryCacheEntryOptions
        {
            Size = estimatedSize,
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5)
        });
        return snapshot;
    }

    private static object? DictionaryValue(IDictionary dictionary, string column)
    {
        if (dictionary.Contains(column))
        {
            return dictionary[column];
        }

        // Fall back to an exact, case-sensitive match on the key's text.
        foreach (DictionaryEntry entry in dictionary)
        {
            if (string.Equals(entry.Key?.ToString(), column, StringComparison.Ordinal))
            {
                return entry.Value;
            }
        }
        return null;
    }

    private static PortalTableCell MapCell(object? value)
    {
        if (value is PSObject wrapped)
        {
            if (PSUIcon.IsValid(wrapped))
            {
                return new PortalTableCell { Icon = AdminMenuIcons.GetPath(new PSUIcon(wrapped).Type) };
            }
            if (PSUAlert.IsValid(wrapped))
            {
                var type = wrapped.Properties["Type"]?.Value?.ToString();
                // IsDefined is needed because TryParse also accepts numeric text outside the
                // enum's named values. A bad type fails the whole call, and nothing is cached.
                if (!Enum.TryParse<AntDesign.AlertType>(type, true, out var alertType) ||
                    !Enum.IsDefined(alertType))
                {
                    throw AdminGrpc.Invalid("portal.invalid_alert_type");
                }
                return new PortalTableCell { Text = wrapped.Properties["Message"]?.Value?.ToString() ?? "", AlertType = alertType.ToString() };
            }
        }
        // Any other value, including wrapped objects that are neither icon nor alert, becomes its
        // ToString text.
        return new PortalTableCell { Text = value?.ToString() ?? "" };
    }

    public void Dispose() => _cache.Dispose();

    internal sealed record Snapshot(IReadOnlyList<string> Columns, IReadOnlyList<PortalTableRow> Rows);
}
