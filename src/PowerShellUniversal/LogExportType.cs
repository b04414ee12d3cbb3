/*
 * Log export formats: plain text, JSON or CSV.
 */
namespace PowerShellUniversal
{
    public enum LogExportType
    {
        Text,
        Json,
        Csv
    }
}
