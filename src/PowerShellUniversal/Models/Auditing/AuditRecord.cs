/*
 * Audit entry describing an action, its feature, user, affected resource and outcome. Feature,
 * UserName and Resource start non-null, while Outcome and ErrorMessage stay null unless set.
 */
using System;
using System.Collections.Generic;

namespace PowerShellUniversal.Models.Auditing
{
    public class AuditRecord
    {
        public AuditActionType Action { get; set; }
        public string Feature { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public AuditResource Resource { get; set; } = new AuditResource();
        public bool Success { get; set; }
        public string Outcome { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Stamped with the UTC time when the record object is constructed, not when it is stored.
        /// </summary>
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Starts as an empty dictionary exposed only through a read-only interface, so callers
        /// replace it rather than add to it.
        /// </summary>
        public IReadOnlyDictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Identifies the audited item; Type starts empty, while Name, Identifier and Path stay null
    /// unless set.
    /// </summary>
    public class AuditResource
    {
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string Path { get; set; }
    }
}
