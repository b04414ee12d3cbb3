/*
 * Log file access: list the files, read their text, open a stream, or bundle them all as a zip.
 */
using System.Collections.Generic;
using System.IO;

namespace PowerShellUniversal.Services;

public interface ILogFileService
{
    IEnumerable<string> GetLogFiles();
    string GetLogText(string logFile);
    Stream OpenLogFile(string logFile);
    FileInfo GetLogsAsZip();
}
