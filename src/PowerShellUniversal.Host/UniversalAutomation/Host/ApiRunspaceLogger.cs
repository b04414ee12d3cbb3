/*
 * Implements the runspace logger interface with error, info and warning methods that discard every
 * message they receive.
 */
namespace UniversalAutomation.Host
{
    public class ApiRunspaceLogger : Protocol.IRunspaceLogger
    {
        public void LogError(string message)
        {
        }

        public void LogInfo(string message)
        {
        }

        public void LogWarning(string message)
        {
        }
    }
}
