/*
 * Describes a log export as a stored record and, separately, the filter values for one. LogExport
 * holds who asked, when it was requested and completed, the produced content and the parameters as
 * a single string. LogExportParameters lists the filters (time range, level, resource, scope,
 * feature, node and message) plus the export type as individual properties.
 */
using System;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    /// <summary>Represents a timed process that creates a CSV or other data file</summary>
    public class LogExport : IModel
    {
        public long Id { get; set; }

        /// <summary>The user that requests for the export</summary>
        public Identity Identity { get; set; }

        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Nullable, so an export record can exist with no completion time set.
        /// </summary>
        public DateTime? Completed { get; set; }

        /// <summary>
        /// Newtonsoft.Json skips this property, so the exported content is left out when the record
        /// is serialized to JSON.
        /// </summary>
        [JsonIgnore]
        public string Content { get; set; }

        /// <summary>
        /// Kept as one string rather than as the typed LogExportParameters object below.
        /// </summary>
        public string Parameters { get; set; }
        public LogExportType Type { get; set; }
    }

    public class LogExportParameters
    {
        /// <summary>
        /// Both ends of the range are nullable, so either can be left unset.
        /// </summary>
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public string Level { get; set; }
        public string Resource { get; set; }
        public string Scope { get; set; }
        public string Feature { get; set; }
        public string NodeName { get; set; }
        public string Message { get; set; }
        public LogExportType Type { get; set; }
    }
}
