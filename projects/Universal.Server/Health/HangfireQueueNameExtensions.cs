using System.Linq;

namespace PowerShellUniversal
{
    public static class HangfireQueueNameExtensions
    {
        /// <summary>
        /// A node's job queue, as MachineQueueAttribute and the node name service name it: lower
        /// case, letters and digits only, e.g. "Web-01.Local" becomes "web01local".
        /// </summary>
        public static string ToHangfireQueueName(this string name)
        {
            return new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
