/*
 * Plain record of one stored revision of a script: its commit id, full content, author, message
 * and time.
 */
using System;

namespace PowerShellUniversal {
public class ScriptHistory
{
    public string CommitId { get; set; }

    public string Content { get; set; }

    public string Author { get; set; }

    public string Message { get; set; }

    public DateTime Timestamp { get; set; }
}
}
