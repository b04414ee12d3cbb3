/*
 * One search match: file path, line number and the matching line's text.
 */
namespace PowerShellUniversal;

public class FileContentSearchResult
{
    public string Path { get; set; } = string.Empty;
    public int LineNumber { get; set; }
    public string Line { get; set; } = string.Empty;
}
