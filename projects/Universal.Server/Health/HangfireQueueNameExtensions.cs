using System.Linq;

namespace PowerShellUniversal
{
    public static class HangfireQueueNameExtensions
    {
        /// <summary>
        /// Hangfire queue names hold only lower-case letters, digits, underscores and dashes, so a
        /// computer name such as "WEB.01" becomes the queue "web_01".
        /// </summary>
        public static string ToHangfireQueueName(this string name)
        {
            return new string(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());
        }
    }
}
