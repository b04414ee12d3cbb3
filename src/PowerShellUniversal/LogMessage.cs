/*
 * One stored log entry: the rendered message and its template, a numeric level, a timestamp with
 * offset, and the exception and properties kept as text.
 */
using System;

namespace PowerShellUniversal
{
    public class LogMessage
    {
        public long Id { get; set; }
        public string Message { get; set; }
        public string MessageTemplate { get; set; }
        public int Level { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
        public string Exception { get; set; }
        public string Properties { get; set; }
    }
}
