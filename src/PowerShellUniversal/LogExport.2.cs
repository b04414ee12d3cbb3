/*
 * Records one log export: who requested it, when it started and finished, its parameters as a
 * string, and its type. Content is kept out of JSON.
 */
namespace PowerShellUniversal;

public class LogExport : IModel
{    
    public long Id { get; set; }

    public Identity Identity { get; set; }

    public DateTime Timestamp { get; set; }

    public DateTime? Completed { get; set; }
    
    [JsonIgnore]
    public string Content { get; set; }
    
    public string Parameters { get; set; }
    
    public LogExportType Type { get; set; }
}
