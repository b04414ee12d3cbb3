/*
 * Holds one audit record: which action on which feature and resource was attempted, when, by whom,
 * whether it succeeded, and any outcome, error text or extra data.
 */
using System;
using PowerShellUniversal;
using PowerShellUniversal.Components;

namespace PowerShellUniversal.Models.Auditing
{
    public class AuditLogEntry : IModel
    {
        public long Id { get; set; }
        /// <summary>
        /// The name says UTC, but nothing here converts the value or checks its kind.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        public string Action { get; set; } = string.Empty;
        public string Feature { get; set; } = string.Empty;
        public string Resource { get; set; } = string.Empty;
        public string? ResourceType { get; set; }
        public string? UserName { get; set; }
        public bool Success { get; set; }
        public string? Outcome { get; set; }
        public string? ErrorMessage { get; set; }
        public string? Data { get; set; }
    }
}
