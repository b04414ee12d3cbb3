using System;
using System.Management.Automation;

namespace PowerShellUniversal.Utilities
{
    public static class ErrorRecordExtensions
    {
        /// <summary>
        /// The error's text followed by the script stack where it was raised, for log lines.
        /// </summary>
        public static string GetErrorMessage(this ErrorRecord errorRecord)
        {
            if (errorRecord is null)
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(errorRecord.ScriptStackTrace)
                ? errorRecord.ToString()
                : errorRecord + Environment.NewLine + errorRecord.ScriptStackTrace;
        }
    }
}
