/*
 * Audit log export formats, implicitly Json = 0 and Csv = 1.
 */
namespace PowerShellUniversal.Models.Auditing;

public enum AuditLogExportFormat
{
    Json,
    Csv
}
