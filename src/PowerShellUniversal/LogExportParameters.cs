/*
 * Filter set for a log export: an optional start and end time, string filters named like LogEntry
 * fields, and the export type.
 */
namespace PowerShellUniversal;

public class LogExportParameters
{    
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
